// Plays the Unity engine's part: builds the objects a scene would hold, sends Start and Update
// as the engine does, and calls the scripts' public methods.
namespace Pr0Drone
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Text;
    using UnityEngine;

    public static class Program
    {
        const string Usage = "usage: gate PX PY PZ DX DY DZ DISTANCE | link ID TEXT...";

        /// <summary>
        /// Returns 0 after a run, and 2 with the usage line on a wrong argument count, an unknown
        /// mode or a number that does not parse.
        /// </summary>
        public static int Main(string[] args)
        {
            if(args.Length == 8 && args[0] == "gate")
            {
                var numbers = new float[7];
                for(int i = 0; i < 7; i++)
                {
                    // With the invariant culture, a dot is the decimal mark in every locale, so
                    // "0.5" parses as a half.
                    if(!float.TryParse(args[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]))
                    {
                        Console.WriteLine(Usage);
                        return 2;
                    }
                }
                RunGate(new Vector3(numbers[0], numbers[1], numbers[2]), new Vector3(numbers[3], numbers[4], numbers[5]), numbers[6]);
                return 0;
            }
            if(args.Length >= 3 && args[0] == "link")
            {
                // args[2..] takes every argument after the id, and each one is sent as its own
                // packet.
                RunLink(args[1], args[2..]);
                return 0;
            }
            Console.WriteLine(Usage);
            return 2;
        }

        static void RunGate(Vector3 pos, Vector3 dir, float distance)
        {
            // The camera object exists before Start is sent; RepairGateTests shows that the gate's
            // fpvCamera field stays null when the scene has none.
            new GameObject("FpvCamera").AddComponent<Camera>();
            var gateObject = new GameObject("RepairGate");
            var collider = gateObject.AddComponent<MeshCollider>();
            // This is a 2 by 2 square in the z = 0 plane, with x and y from -1 to 1, made of two
            // triangles, and the gate object stays at the origin.
            collider.sharedMesh = new Mesh
            {
                vertices = new[] { new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(1, 1, 0), new Vector3(-1, 1, 0) },
                triangles = new[] { 0, 1, 2, 0, 2, 3 },
            };
            var gate = gateObject.AddComponent<RepairGate>();
            gate.meshCollider = collider;
            gate.icon = new GameObject("Icon");
            gate.passAudioSource = gateObject.AddComponent<AudioSource>();
            gate.passSounds = new List<AudioClip> { new AudioClip { name = "pass1" }, new AudioClip { name = "pass2" } };
            // Start and then Update run on each component that has them, before any pass is
            // checked.
            gateObject.SendMessage("Start");
            gateObject.SendMessage("Update");

            bool passed = gate.CheckPass(pos, dir, distance);
            Console.WriteLine("passed: " + passed);
            Console.WriteLine("clip: " + (gate.passAudioSource.playedOneShots.Count > 0 ? gate.passAudioSource.playedOneShots[0].name : "none"));
        }

        static void RunLink(string id, string[] texts)
        {
            const int size = 65536;
            var receiver = new SharedMemLink();
            var sender = new SharedMemLink();
            // Both links name the same region, and the receiver opens first; if it fails, the
            // sender is never opened.
            if(!receiver.Receiver(id, size) || !sender.Sender(id, size))
            {
                Console.WriteLine("could not open the shared memory " + id);
                receiver.Disconnect();
                return;
            }
            foreach(string text in texts)
            {
                sender.SendAsync(Encoding.UTF8.GetBytes(text));
            }

            var packet = new byte[8192];
            int received = 0;
            var clock = Stopwatch.StartNew();
            // The loop ends once every text is in or after two seconds; the receiver keeps only
            // the newest eight packets, so with twelve texts it waits out the time.
            while(received < texts.Length && clock.ElapsedMilliseconds < 2000)
            {
                if(receiver.StageNextData())
                {
                    receiver.FillByteArrayFromStagedData(ref packet);
                    // The text ends at the first zero byte, or takes the whole 8192-byte array if
                    // there is none.
                    int length = Array.IndexOf(packet, (byte)0);
                    Console.WriteLine("received: " + Encoding.UTF8.GetString(packet, 0, length < 0 ? packet.Length : length));
                    received++;
                }
                else
                {
                    System.Threading.Thread.Sleep(1);
                }
            }
            // Both counters reset when read, as SharedMemLinkTests checks, so each shows the total
            // since the links opened.
            Console.WriteLine("packets sent: " + sender.GetPackagesSent() + ", received: " + receiver.GetPackagesReceived());
            Console.WriteLine("sender connected: " + sender.isConnected() + ", receiver connected: " + receiver.isConnected());
            sender.Disconnect();
            receiver.Disconnect();
        }
    }
}
