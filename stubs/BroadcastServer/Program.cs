// Stand-in for BroadcastClient's device, provisioning and TTS servers: see StubServer and README.md.
BroadcastServer.StubServer.Build(args).Run();
