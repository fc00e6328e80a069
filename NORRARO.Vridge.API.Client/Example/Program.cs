// Example of the tracking API client library (014): with the streaming server running on this
// machine, it takes the head-tracking and controller endpoints, sends a head position and a
// right-hand controller state, then prints the head pose the server reads back.
// Run: mono NORRARO.Vridge.API.Client/Example/bin/Debug/net48/NORRARO.Vridge.API.Client.Example.exe [host]
using System;
using System.Numerics;
using NORRARO.Vridge.API.Client.Messages.BasicTypes;
using NORRARO.Vridge.API.Client.Messages.v3.Controller;
using NORRARO.Vridge.API.Client.Remotes;

internal static class Program
{
    private static int Main(string[] args)
    {
        using (var remote = new VridgeRemote(args.Length > 0 ? args[0] : "localhost", "API client example"))
        {
            if (remote.Head == null || remote.Controller == null)
            {
                Console.WriteLine("The server refused an endpoint (in use by another app?)");
                return 1;
            }

            remote.Head.SetPosition(0.1f, 1.7f, -0.2f);
            Console.WriteLine("sent head position 0.1 1.7 -0.2");

            remote.Controller.SetControllerState(0, HeadRelation.Unrelated, HandType.Right,
                Quaternion.CreateFromYawPitchRoll(0.5f, 0, 0), new Vector3(0.3f, 1.2f, -0.4f),
                0.25, -0.5, 1, false, false, true, false, false, true);
            Console.WriteLine("sent right controller at 0.3 1.2 -0.4, trigger pressed");

            var pose = remote.Head.GetCurrentPose();
            if (pose == null)
            {
                Console.WriteLine("no head pose available yet");
                return 1;
            }
            Console.WriteLine("head pose read back (4x4, translation in the last column):");
            for (var row = 0; row < 4; row++)
                Console.WriteLine($"  {pose[4 * row]:F3} {pose[4 * row + 1]:F3} {pose[4 * row + 2]:F3} {pose[4 * row + 3]:F3}");
        }
        return 0;
    }
}
