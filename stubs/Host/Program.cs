// Starts one of the stand-ins in stubs/ by hand, on 127.0.0.1, until stopped:
//   hub <folder> [port]   the hub's update and release feed (default port 5180)
//   licence [port]        the licence server, which always refuses (default port 5181)
//   arm <folder>          Azure Resource Manager (a free port; its address is printed)
using Stubs.AzureArm;
using Stubs.HubFeed;
using Stubs.LicenceServer;

switch (args.FirstOrDefault())
{
    case "hub" when args.Length > 1:
        await HubFeedStandIn.RunAsync(args[1..]);
        return 0;
    case "licence":
        await LicenceServerStandIn.RunAsync(args[1..]);
        return 0;
    case "arm" when args.Length > 1:
        await using (var arm = await AzureArmStandIn.StartAsync(args[1]))
        {
            Console.WriteLine($"Azure Resource Manager stand-in serving {args[1]} at {arm.BaseAddress}");
            await arm.WaitForShutdownAsync();
        }
        return 0;
    default:
        Console.Error.WriteLine("usage: hub <folder> [port] | licence [port] | arm <folder>");
        return 2;
}
