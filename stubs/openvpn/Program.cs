// Stand-in for the OpenVPN client (`openvpn --config <file>`), for machines without a VPN server or
// tunnel device: it reads its --config file (or fails with a message and exit code 1), prints the
// client's "Initialization Sequence Completed" line and stays until it is ended.
try
{
    File.ReadAllText(args.SkipWhile(a => a != "--config").ElementAt(1));
}
catch (Exception e)
{
    Console.Error.WriteLine("Options error: cannot read --config file: " + e.Message);
    return 1;
}
Console.WriteLine("Initialization Sequence Completed");
Thread.Sleep(Timeout.Infinite);
return 0;
