// Runs the Twitch stand-in until stopped: dotnet run --project stubs/TwitchServer -- [port]
using var server = TwitchServer.TwitchStandIn.Start(args.Length > 0 ? int.Parse(args[0]) : 0);
Console.WriteLine(server.BaseUrl);
Console.WriteLine($"Set PTI_TWITCH_URL={server.BaseUrl}; approve a code with: curl -d '' '{server.BaseUrl}/activate?user_code=CODE&login=streamer'");
Thread.Sleep(Timeout.Infinite);
