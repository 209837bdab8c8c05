// Stand-in for the hosted ElsaNix backend: see Backend.cs.
ElsaNix.Backend.Backend.Build(args).Run();
