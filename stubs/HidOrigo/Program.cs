// Stand-in of the HID Origo service (not the real service): see OrigoStub.cs.
HidOrigo.OrigoStub.Build(args).Run();
