// Doublure de Windows Portable Devices et des boîtiers, compilée hors de Windows à la place de
// src/WpdClasses.cs. Les appareils branchés sont lus dans le fichier nommé par WPD_DEVICES, un par
// ligne : id|nom|compteur|série (un champ vide : le boîtier n'envoie pas cette propriété).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using CanonFreeShutterCount;

/// <summary>
/// Property store keyed by PKey. A Get of a key that is missing, or that holds another kind of
/// value, throws a COMException as the WPD call fails.
/// </summary>
public class ValuesClass : IValues {
    readonly Dictionary<PKey, object> valeurs = new Dictionary<PKey, object>();

    internal void Put(PKey k, object v) { valeurs[k] = v; }
    internal T Take<T>(PKey k) {
        object v;
        if (!valeurs.TryGetValue(k, out v)) { throw new COMException("Element not found.", unchecked((int)0x80070490)); }
        if (!(v is T)) { throw new COMException("Type mismatch.", unchecked((int)0x80020005)); }
        return (T)v;
    }

    public void SetStringValue(ref PKey k, string v) { Put(k, v); }
    public void GetStringValue(ref PKey k, out IntPtr v) { v = Marshal.StringToCoTaskMemUni(Take<string>(k)); }
    public void SetUnsignedIntegerValue(ref PKey k, uint v) { Put(k, v); }
    public void GetUnsignedIntegerValue(ref PKey k, out uint v) { v = Take<uint>(k); }
    public void SetUnsignedLargeIntegerValue(ref PKey k, ulong v) { Put(k, v); }
    public void GetUnsignedLargeIntegerValue(ref PKey k, out ulong v) { v = Take<ulong>(k); }
    public void SetErrorValue(ref PKey k, int v) { Put(k, v); }
    public void GetErrorValue(ref PKey k, out int v) { v = Take<int>(k); }
    public void SetGuidValue(ref PKey k, ref Guid v) { Put(k, v); }
    public void SetBufferValue(ref PKey k, byte[] v, uint len) { var b = new byte[len]; Array.Copy(v, b, len); Put(k, b); }
    public void GetBufferValue(ref PKey k, out IntPtr v, out uint len) {
        byte[] b = Take<byte[]>(k);
        v = Marshal.AllocCoTaskMem(b.Length); Marshal.Copy(b, 0, v, b.Length); len = (uint)b.Length;
    }
    public void SetIPortableDevicePropVariantCollectionValue(ref PKey k, IPvColl v) { Put(k, v); }

    /// <summary>
    /// These members throw NotImplementedException in this double, whereas the WPD values store
    /// implements them all, so only the typed accessors above work here.
    /// </summary>
    public void GetCount(ref uint c) { throw new NotImplementedException(); }
    public void GetAt(uint i, ref PKey k, ref PVar v) { throw new NotImplementedException(); }
    public void SetValue(ref PKey k, ref PVar v) { throw new NotImplementedException(); }
    public void GetValue(ref PKey k, out PVar v) { throw new NotImplementedException(); }
    public void SetSignedIntegerValue(ref PKey k, int v) { throw new NotImplementedException(); }
    public void GetSignedIntegerValue(ref PKey k, out int v) { throw new NotImplementedException(); }
    public void SetSignedLargeIntegerValue(ref PKey k, long v) { throw new NotImplementedException(); }
    public void GetSignedLargeIntegerValue(ref PKey k, out long v) { throw new NotImplementedException(); }
    public void SetFloatValue(ref PKey k, float v) { throw new NotImplementedException(); }
    public void GetFloatValue(ref PKey k, out float v) { throw new NotImplementedException(); }
    public void SetKeyValue(ref PKey k, ref PKey v) { throw new NotImplementedException(); }
    public void GetKeyValue(ref PKey k, out PKey v) { throw new NotImplementedException(); }
    public void SetBoolValue(ref PKey k, int v) { throw new NotImplementedException(); }
    public void GetBoolValue(ref PKey k, out int v) { throw new NotImplementedException(); }
    public void SetIUnknownValue(ref PKey k, object v) { throw new NotImplementedException(); }
    public void GetIUnknownValue(ref PKey k, out object v) { throw new NotImplementedException(); }
    public void GetGuidValue(ref PKey k, out Guid v) { throw new NotImplementedException(); }
    public void SetIPortableDeviceValuesValue(ref PKey k, IValues v) { throw new NotImplementedException(); }
    public void GetIPortableDeviceValuesValue(ref PKey k, out IValues v) { throw new NotImplementedException(); }
}

public class PvCollClass : IPvColl {
    readonly List<PVar> liste = new List<PVar>();
    public void GetCount(ref uint c) { c = (uint)liste.Count; }
    public void GetAt(uint i, ref PVar v) { v = liste[(int)i]; }
    public void Add(ref PVar v) { liste.Add(v); }
}

public class ManagerClass : IManager {
    // Appareils du fichier WPD_DEVICES ; aucun sans ce fichier.
    internal static List<string[]> Appareils() {
        var l = new List<string[]>();
        string f = Environment.GetEnvironmentVariable("WPD_DEVICES");
        if (f == null || !File.Exists(f)) { return l; }
        foreach (string ligne in File.ReadAllLines(f)) {
            if (ligne.Trim().Length > 0) { l.Add((ligne + "|||").Split('|')); }
        }
        return l;
    }

    // L'appareil de cet id, comme WPD l'ouvre ; introuvable : échec COM.
    internal static string[] Appareil(string id) {
        string[] a = Appareils().Find(x => x[0] == id);
        if (a == null) { throw new COMException("Element not found.", unchecked((int)0x80070490)); }
        return a;
    }

    public void GetDevices(IntPtr[] ids, ref uint count) {
        var l = Appareils();
        if (ids == null) { count = (uint)l.Count; return; }
        count = (uint)Math.Min(l.Count, ids.Length);
        for (int i = 0; i < count; i++) { ids[i] = Marshal.StringToCoTaskMemUni(l[i][0]); }
    }

    /// <summary>
    /// A null name buffer throws here, whereas WPD accepts it and returns the needed length in len.
    /// </summary>
    public void GetDeviceFriendlyName(string id, char[] name, ref uint len) {
        string n = Appareil(id)[1] + "\0";
        len = (uint)Math.Min(n.Length, name.Length);
        n.CopyTo(0, name, 0, (int)len);
    }

    /// <summary>
    /// This throws here, whereas WPD rescans the connected devices; this double rereads the devices
    /// file at every call instead.
    /// </summary>
    public void RefreshDeviceList() { throw new NotImplementedException(); }
}

/// <summary>
/// One camera of the devices file, answering the MTP-extension commands (category 4d545058…)
/// as the driver and a Canon body do: 12 without data phase, 13 to start a read, 15 to read
/// data, 17 to end the transfer. Every result carries its HRESULT under the common key 1003.
/// </summary>
public class DeviceClass : IDevice {
    const string MTP = "4d545058-1a2e-4106-a357-771e0819fc56", COMMON = "f0422a9c-5dc8-4440-b5bd-5df28835658a";
    const int NonPrisEnCharge = unchecked((int)0x80070032), Invalide = unchecked((int)0x80070057);
    string[] boitier;
    bool evenements;
    readonly List<byte> file = new List<byte>();
    string contexte;
    byte[] donnees;
    int lus;

    static PKey M(uint p) { return new PKey(MTP, p); }
    static PKey C(uint p) { return new PKey(COMMON, p); }

    /// <summary>
    /// The client information is ignored and nothing is connected here; only the id is looked up,
    /// whereas WPD opens the device.
    /// </summary>
    public void Open(string id, IValues info) { boitier = ManagerClass.Appareil(id); }

    public void Close() { boitier = null; }

    public void SendCommand(uint flags, IValues parameters, out IValues results) {
        var p = (ValuesClass)parameters; var r = new ValuesClass(); results = r;
        int hr = 0;
        if (p.Take<Guid>(C(1001)) != new Guid(MTP)) { hr = NonPrisEnCharge; }
        else switch (p.Take<uint>(C(1002))) {
            case 12: r.Put(M(1003), Operation(p.Take<uint>(M(1001)), p.Take<IPvColl>(M(1002)))); break;
            case 13:
                if (p.Take<uint>(M(1001)) != 0x9116) { hr = NonPrisEnCharge; break; }
                // Enregistrements en attente, puis l'enregistrement de fin (taille 8, code 0).
                file.AddRange(BitConverter.GetBytes(8)); file.AddRange(BitConverter.GetBytes(0));
                donnees = file.ToArray(); file.Clear(); lus = 0;
                contexte = Guid.NewGuid().ToString("B");
                r.Put(M(1006), contexte); r.Put(M(1007), (ulong)donnees.Length);
                break;
            case 15:
                if (p.Take<string>(M(1006)) != contexte) { hr = Invalide; break; }
                int n = (int)Math.Min(p.Take<uint>(M(1008)), (uint)(donnees.Length - lus));
                var b = new byte[n]; Array.Copy(donnees, lus, b, 0, n); lus += n;
                r.Put(M(1012), b);
                break;
            case 17:
                if (p.Take<string>(M(1006)) != contexte) { hr = Invalide; break; }
                contexte = null; donnees = null;
                r.Put(M(1003), 0x2001u);
                break;
            default: hr = NonPrisEnCharge; break;
        }
        r.Put(C(1003), hr);
    }

    // Réponse MTP du boîtier : 0x2001 OK, 0x2005 opération inconnue.
    uint Operation(uint opcode, IPvColl args) {
        uint c = 0; args.GetCount(ref c);
        PVar v = new PVar(); if (c > 0) { args.GetAt(0, ref v); }
        uint a = unchecked((uint)v.p1.ToInt64());
        switch (opcode) {
            case 0x9114: return 0x2001;
            case 0x9115: evenements = a != 0; return 0x2001;
            case 0x9127:
                byte[] valeur = Propriete(a);
                if (evenements && valeur != null) {
                    file.AddRange(BitConverter.GetBytes(12 + valeur.Length)); file.AddRange(BitConverter.GetBytes(0xC189));
                    file.AddRange(BitConverter.GetBytes(a)); file.AddRange(valeur);
                }
                return 0x2001;
            default: return 0x2005;
        }
    }

    // 0xD1AC : compteur sur 4 octets ; 0xD1AF : numéro de série en ASCII ; null si absent.
    byte[] Propriete(uint code) {
        if (code == 0xD1AC && boitier[2].Length > 0) { return BitConverter.GetBytes(uint.Parse(boitier[2])); }
        if (code == 0xD1AF && boitier[3].Length > 0) { return Encoding.ASCII.GetBytes(boitier[3]); }
        return null;
    }

    /// <summary>
    /// These throw here, whereas WPD returns the content and capabilities interfaces and cancels
    /// pending operations.
    /// </summary>
    public void Content(out IntPtr c) { throw new NotImplementedException(); }
    public void Capabilities(out IntPtr c) { throw new NotImplementedException(); }
    public void Cancel() { throw new NotImplementedException(); }
}
