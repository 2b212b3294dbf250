// Stand-in for a Pentair IntelliCenter pool controller (not the real device).
// Usage: IntelliCenterStandIn DATAFILE [PORT]   (port 6680 when none is given)
using IntelliCenterStandIn;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: IntelliCenterStandIn DATAFILE [PORT]");
    return 2;
}
Controller controller = new Controller(args[0]);
controller.Start(args.Length > 1 ? int.Parse(args[1]) : 6680);
Thread.Sleep(Timeout.Infinite);
return 0;
