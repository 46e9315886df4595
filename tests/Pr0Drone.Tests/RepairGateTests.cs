/*
 * Builds a gate on a 2 by 2 square at z = 0, with its icon at (0, 2, 0), and drives it through the
 * UnityEngine stub. Start and Update are sent with SendMessage, and private fields are read by
 * reflection to check the camera lookup. The pass tests call CheckPass without Start and read the
 * clips that the stub AudioSource recorded.
 */
namespace Pr0Drone.Tests
{
    using System.Collections.Generic;
    using System.Reflection;
    using UnityEngine;
    using Xunit;

    public class RepairGateTests
    {
        static RepairGate MakeGate(params string[] clipNames)
        {
            var gateObject = new GameObject("RepairGate");
            var gate = gateObject.AddComponent<RepairGate>();
            gate.meshCollider = gateObject.AddComponent<MeshCollider>();
            gate.meshCollider.sharedMesh = new Mesh
            {
                vertices = new[] { new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(1, 1, 0), new Vector3(-1, 1, 0) },
                triangles = new[] { 0, 1, 2, 0, 2, 3 },
            };
            gate.icon = new GameObject("Icon");
            gate.icon.transform.position = new Vector3(0, 2, 0);
            gate.passAudioSource = gateObject.AddComponent<AudioSource>();
            gate.passSounds = new List<AudioClip>();
            foreach(string clipName in clipNames)
            {
                gate.passSounds.Add(new AudioClip { name = clipName });
            }
            return gate;
        }

        /// <summary>
        /// GetField gives null for a name the class lacks, so a misspelled field throws here.
        /// </summary>
        static object Field(RepairGate gate, string name) =>
            typeof(RepairGate).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(gate);

        [Fact]
        public void StartsAndUpdatesWithAndWithoutTheCamera()
        {
            // The only test that makes a camera object, so the scene has none before it.
            RepairGate lone = MakeGate();
            lone.gameObject.SendMessage("Start");
            lone.gameObject.SendMessage("Update");
            Assert.Null(Field(lone, "fpvCamera"));
            // The icon sits at (0, 2, 0) in MakeGate, and the boxed Vector3 compares its three
            // floats exactly.
            Assert.Equal(new Vector3(0, 2, 0), Field(lone, "iconPos"));

            Camera camera = new GameObject("FpvCamera").AddComponent<Camera>();
            RepairGate gate = MakeGate();
            gate.gameObject.SendMessage("Start");
            gate.gameObject.SendMessage("Update");
            Assert.Same(camera, Field(gate, "fpvCamera"));
        }

        [Fact]
        public void PassingThroughPlaysOneOfTheClips()
        {
            RepairGate gate = MakeGate("pass1", "pass2");
            // The ray starts 5 units in front of the square, inside it at (0.5, 0.5), and may
            // travel 10, so it crosses.
            Assert.True(gate.CheckPass(new Vector3(0.5f, 0.5f, -5), new Vector3(0, 0, 2), 10));
            AudioClip played = Assert.Single(gate.passAudioSource.playedOneShots);
            Assert.Contains(played, gate.passSounds);
        }

        [Fact]
        public void MissStopShortOrNoColliderIsNoPass()
        {
            RepairGate gate = MakeGate("pass1");
            // At x = 1.5 the ray passes beside the square, a distance of 4.9 stops 0.1 short of
            // it, and a null collider never passes.
            Assert.False(gate.CheckPass(new Vector3(1.5f, 0, -5), new Vector3(0, 0, 1), 10));
            Assert.False(gate.CheckPass(new Vector3(0, 0, -5), new Vector3(0, 0, 1), 4.9f));
            gate.meshCollider = null;
            Assert.False(gate.CheckPass(new Vector3(0, 0, -5), new Vector3(0, 0, 1), 10));
            Assert.Empty(gate.passAudioSource.playedOneShots);
        }

        [Fact]
        public void PassWithoutClipsIsSilent()
        {
            RepairGate gate = MakeGate();
            // Crossing from the z = 5 side in the -z direction counts as a pass too.
            Assert.True(gate.CheckPass(new Vector3(0, 0, 5), new Vector3(0, 0, -1), 10));
            Assert.Empty(gate.passAudioSource.playedOneShots);
        }
    }
}
