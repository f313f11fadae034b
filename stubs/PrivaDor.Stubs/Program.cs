// Stand-in for the servers PrivaDor talks to; see StubServer.
PrivaDor.Stubs.StubServer.Build(args).Run();
