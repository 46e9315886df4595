/*
 * Reports whether a ray segment from a given position crosses this gate's mesh, and plays a
 * randomly chosen pass sound when it does. Start caches the icon's position and looks up the
 * camera; CheckPass is the method other code calls for each test.
 */
namespace Pr0Drone
{
    using System.Collections.Generic;
    using UnityEngine;


    [DisallowMultipleComponent]
    public class RepairGate : MonoBehaviour
    {
        public MeshCollider meshCollider;
        public GameObject icon;

        public AudioSource passAudioSource;
        public List<AudioClip> passSounds = new();

        Vector3 iconPos = Vector3.zero;

        Camera fpvCamera;

        void Start()
        {
            this.iconPos = this.icon.transform.position;

            // GameObject.Find returns null when no active object has this name, so fpvCamera then
            // stays null.
            GameObject cameraObject = GameObject.Find("FpvCamera");
            if(cameraObject != null)
            {
                this.fpvCamera = cameraObject.GetComponent<Camera>();
            }
        }

        void Update()
        {
            if(this.fpvCamera == null)
            {
                return;
            }
        }


        public bool CheckPass(Vector3 pos, Vector3 dir, float distance)
        {
            if(this.meshCollider != null)
            {
                Ray ray = new Ray(pos, dir);
                // Only this collider is tested. With pos at z=0, dir forward and distance 2, a
                // surface at z=1.5 hits but one at z=3 does not.
                if(this.meshCollider.Raycast(ray, out RaycastHit hitInfo, distance))
                {
                    if(this.passSounds.Count > 0)
                    {
                        // The integer Random.Range excludes its maximum, so with three clips the
                        // index is 0, 1 or 2.
                        int clipIndex = Random.Range(0, this.passSounds.Count);
                        AudioClip clip = this.passSounds[clipIndex];
                        this.passAudioSource.PlayOneShot(clip);
                    }
                    // Returns true even when the list is empty and no sound plays.
                    return true;
                }
            }
            return false;
        }
    }
}
