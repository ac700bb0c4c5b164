using System.Runtime.InteropServices;

// Classes COM de Windows Portable Devices, créées par Canon avec new.
[ComImport, Guid("0af10cec-2ecd-4b92-9581-34f6ae0637f3")] public class ManagerClass { }
[ComImport, Guid("728a21c5-3d9e-48d7-9810-864848f0f404")] public class DeviceClass { }
[ComImport, Guid("0c15d503-d017-47ce-9016-7b3f978721cc")] public class ValuesClass { }
[ComImport, Guid("08a99e2f-6d6d-4b80-af5a-baf2bcbe4cb9")] public class PvCollClass { }
