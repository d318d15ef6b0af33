// Servidor sustituto de todos los servidores externos del programa (ver StubServer.cs).
LorvoLin.Stubs.StubServer.Create(args).Run();
