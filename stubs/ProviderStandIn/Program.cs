// Runs the provider stand-in on its own until stopped.
using ProviderStandIn;

var app = await StandIn.StartAsync();
Console.WriteLine($"Provider stand-in: HTTPS on 127.0.0.1:{StandIn.HttpsPort}, CONNECT tunnel on 127.0.0.1:{StandIn.TunnelPort}");
await app.WaitForShutdownAsync();
