/*
 * Reads a shutter counter from USB cameras through COM device interfaces and shows it in a Windows
 * Forms window, with an optional PDF report. Main sets the journal path and runs Fenetre, whose
 * read button starts a background STA thread that calls Canon.List and then Canon.Count for each
 * device found. Count opens the device and switches it into two modes. It drains event data into a
 * property dictionary, requests two properties, then restores the modes, closes the device and
 * returns a text report. The worker pulls the count and serial back out of that text with regexes,
 * builds Lecture records and hands them to the UI thread through BeginInvoke. Pdf.Creer builds
 * every object in memory first, so that byte offsets for the cross-reference table can be recorded
 * while writing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using CanonFreeShutterCount;

/// <summary>
/// Methods are declared in vtable order, so reordering or removing one would send every later call
/// to the wrong slot.
/// </summary>
[ComImport, Guid("a1567595-4c2f-4574-a6fa-ecef917b9a40"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IManager {
    void GetDevices(
        [In, Out, MarshalAs(UnmanagedType.LPArray)]
        IntPtr[] ids, ref uint count);
    void RefreshDeviceList();
    void GetDeviceFriendlyName(
        [MarshalAs(UnmanagedType.LPWStr)] string id,
        [In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U2)]
        char[] name, ref uint len);
}

/// <summary>
/// As with IManager, member order here defines the COM call slots.
/// </summary>
[ComImport, Guid("625e2df8-6392-4cf0-9ad1-3cfa5f17775c"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDevice {
    void Open([MarshalAs(UnmanagedType.LPWStr)] string id, IValues info);
    void SendCommand(uint flags, IValues parameters, out IValues results);
    void Content(out IntPtr c);
    void Capabilities(out IntPtr c);
    void Cancel();
    void Close();
}

[ComImport, Guid("89b2e422-4f1b-4316-bcef-a44afea83eb3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPvColl {
    void GetCount(ref uint c);
    void GetAt(uint i, ref PVar v);
    void Add(ref PVar v);
}

/// <summary>
/// Sequential layout with Pack 4 gives a 16-byte Guid followed by a 4-byte uint, passed by
/// reference as a key to the value bag calls.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
public struct PKey {
    public Guid fmtid;
    public uint pid;
    public PKey(string g, uint p) { fmtid = new Guid(g); pid = p; }
}

public static class Canon {
    /// <summary>
    /// Both GUID strings serve only as the format id half of the PKey values built below.
    /// </summary>
    const string MTP = "4d545058-1a2e-4106-a357-771e0819fc56";
    const string COMMON = "f0422a9c-5dc8-4440-b5bd-5df28835658a";
    /// <summary>
    /// Set by Main before any read; if it is unset or unwritable, Step swallows the resulting
    /// exception.
    /// </summary>
    public static string JournalPath;

    static PKey M(uint p) { return new PKey(MTP, p); }

    // Repères de progression dans la console et le journal.
    static void Step(string m) {
        Console.WriteLine("  .. " + m);
        // Journal errors are ignored so that logging can never abort a device read.
        try { File.AppendAllText(JournalPath, m + "\r\n"); } catch { }
    }

    // Liste des boîtiers Canon vus par Windows.
    public static List<string[]> List() {
        var found = new List<string[]>();
        IManager m = (IManager)new ManagerClass();
        uint count = 0;
        // The first call passes a null array so that only count is filled in; a count of 0 ends
        // the method early.
        m.GetDevices(null, ref count);
        if (count == 0) { return found; }
        IntPtr[] ids = new IntPtr[count];
        // The second call fills the array, and the loop then uses count as this call left it.
        m.GetDevices(ids, ref count);
        for (int i = 0; i < count; i++) {
            string id = Marshal.PtrToStringUni(ids[i]);
            // Each id string is freed right after copying, before the filter, so skipped ids are
            // released too.
            Marshal.FreeCoTaskMem(ids[i]);
            // Only ids containing the vid_04a9 substring, compared case-insensitively, are kept.
            if (id.ToLowerInvariant().IndexOf("vid_04a9") < 0) { continue; }
            string name = "Appareil Canon";
            try {
                // A 260-char buffer is offered; if the call throws, the default name from above
                // stays in place.
                uint len = 260;
                char[] buf = new char[len];
                m.GetDeviceFriendlyName(id, buf, ref len);
                name = new string(buf).TrimEnd('\0');
            } catch { }
            found.Add(new string[] { id, name });
        }
        return found;
    }

    /// <summary>
    /// Builds the parameter bag every request starts from: the MTP GUID under COMMON pid 1001 and
    /// the command number under COMMON pid 1002.
    /// </summary>
    static IValues Command(uint cmd) {
        IValues p = (IValues)new ValuesClass();
        PKey k0 = new PKey(COMMON, 1001), k1 = new PKey(COMMON, 1002);
        Guid kind = new Guid(MTP);
        p.SetGuidValue(ref k0, ref kind);
        p.SetUnsignedIntegerValue(ref k1, cmd);
        return p;
    }

    /// <summary>
    /// Sends the bag and reads the error code under COMMON pid 1003; a negative HRESULT becomes an
    /// exception, so callers only see successful results.
    /// </summary>
    static IValues Send(IDevice d, IValues p) {
        IValues r;
        d.SendCommand(0, p, out r);
        PKey kc = new PKey(COMMON, 1003); int err; r.GetErrorValue(ref kc, out err);
        if (err < 0) { Marshal.ThrowExceptionForHR(err); }
        return r;
    }

    /// <summary>
    /// Extends Command with the opcode under MTP pid 1001 and the argument collection under MTP pid
    /// 1002.
    /// </summary>
    static IValues Operation(uint cmd, uint opcode, uint[] args) {
        IValues p = Command(cmd);
        PKey kop = M(1001); p.SetUnsignedIntegerValue(ref kop, opcode);
        IPvColl col = (IPvColl)new PvCollClass();
        // Each argument is stored with vt 19 and its bits reinterpreted as int; unchecked keeps
        // values of 0x80000000 and above from throwing.
        foreach (uint a in args) { PVar v = new PVar { vt = 19, p1 = (IntPtr)unchecked((int)a) }; col.Add(ref v); }
        PKey kp = M(1002); p.SetIPortableDevicePropVariantCollectionValue(ref kp, col);
        return p;
    }

    static uint Response(IValues r) { PKey k = M(1003); uint v; r.GetUnsignedIntegerValue(ref k, out v); return v; }

    /// <summary>
    /// Uses command 12 and returns the uint under MTP pid 1003, which Count logs in hex next to
    /// each step.
    /// </summary>
    static uint Simple(IDevice d, uint opcode, params uint[] args) {
        return Response(Send(d, Operation(12, opcode, args)));
    }

    // Lecture d'une réponse complète et préparation de son accusé de réception.
    static byte[] Read(IDevice d, uint opcode) {
        IValues r = Send(d, Operation(13, opcode, new uint[0]));
        PKey ks = M(1006);
        IntPtr p; r.GetStringValue(ref ks, out p);
        string token = Marshal.PtrToStringUni(p); Marshal.FreeCoTaskMem(p);
        PKey kl = M(1007); ulong len = 0;
        // The length is tried as a 64-bit value first, then as a 32-bit one.
        try { r.GetUnsignedLargeIntegerValue(ref kl, out len); }
        catch { uint l32; r.GetUnsignedIntegerValue(ref kl, out l32); len = l32; }
        // The 4,000,000-byte cap is checked before any buffer of that size is allocated.
        if (len > 4000000) { throw new Exception("Taille de reponse anormale."); }
        byte[] data = new byte[0];
        if (len > 0) {
            IValues g = Command(15); g.SetStringValue(ref ks, token);
            PKey kn = M(1008); g.SetUnsignedIntegerValue(ref kn, (uint)len);
            // An empty buffer of the announced length goes out so the reply can return the data
            // under the same key.
            PKey kbuf = M(1012); g.SetBufferValue(ref kbuf, new byte[len], (uint)len);
            IValues reply = Send(d, g);
            IntPtr bp; uint cnt; reply.GetBufferValue(ref kbuf, out bp, out cnt);
            // Copies cnt bytes as returned by the reply, not len, then frees the native buffer.
            data = new byte[cnt]; Marshal.Copy(bp, data, 0, (int)cnt); Marshal.FreeCoTaskMem(bp);
        }
        IValues a = Command(17); a.SetStringValue(ref ks, token); Send(d, a);
        return data;
    }

    // Découpage du flux Canon en propriétés.
    public static void Parse(byte[] b, Dictionary<uint, byte[]> props) {
        int o = 0;
        while (o + 8 <= b.Length) {
            int size = BitConverter.ToInt32(b, o);
            uint attr = BitConverter.ToUInt32(b, o + 4);
            if (size < 8 || size > b.Length - o || attr == 0) { break; }
            if (attr == 0xC189 && size >= 12) {
                byte[] v = new byte[size - 12];
                Array.Copy(b, o + 12, v, 0, v.Length);
                props[BitConverter.ToUInt32(b, o + 8)] = v;
            }
            o += size;
        }
    }

    /// <summary>
    /// Reads opcode 0x9116 at most 10 times, stopping once a read returns 8 bytes or fewer. With
    /// the 100 ms pauses, it waits at most 900 ms.
    /// </summary>
    static void Drain(IDevice d, Dictionary<uint, byte[]> props) {
        for (int i = 0; i < 10; i++) {
            byte[] b = Read(d, 0x9116);
            Parse(b, props);
            if (b.Length <= 8) { break; }
            Thread.Sleep(100);
        }
    }

    // Préparation du numéro de série pour l'affichage.
    public static string Serie(string brut) {
        string s = brut.Split('\0')[0].Trim();
        long v;
        if (!long.TryParse(s, out v)) { return s; }
        if (v < 0) {
            if (v < int.MinValue) { return s; }
            s = (v + 4294967296L).ToString();
        }
        return s.PadLeft(10, '0');
    }

    // Lecture complète, unique à un appareil.
    public static string Count(string id) {
        IDevice d = (IDevice)new DeviceClass();
        IValues info = (IValues)new ValuesClass();
        // Client information passed to Open, holding a name string under this key.
        PKey kn = new PKey("204d9f0c-2292-4080-9f42-40664e70f859", 2);
        info.SetStringValue(ref kn, "LireCompteur");
        Step("Ouverture du boitier");
        d.Open(id, info);
        var props = new Dictionary<uint, byte[]>();
        var t = new StringBuilder();
        try {
            Step("Mode distant");
            t.AppendFormat("  Mode distant   : 0x{0:X4}\r\n", Simple(d, 0x9114, 1));
            try {
                t.AppendFormat("  Mode evenement : 0x{0:X4}\r\n", Simple(d, 0x9115, 1));
                // Réception complète du flux Canon, jusqu'à la fin des données.
                Step("Lecture des donnees");
                // The first drain collects whatever the device has already queued before the two
                // property requests.
                Drain(d, props);
                // Demande les propriétés au boîtier, puis récupère la réponse.
                Step("Demande du compteur");
                // Opcode 0x9127 takes the property code to request; its answer arrives later in
                // the drained event data, not in this response.
                t.AppendFormat("  Demande 0xD1AC : 0x{0:X4}\r\n", Simple(d, 0x9127, 0xD1AC));
                Step("Demande du numero de serie");
                t.AppendFormat("  Demande 0xD1AF : 0x{0:X4}\r\n", Simple(d, 0x9127, 0xD1AF));
                // Pauses 300 ms before draining again so the requested properties can appear in
                // the stream.
                Thread.Sleep(300);
                Drain(d, props);
            } finally {
                try { Simple(d, 0x9115, 0); Simple(d, 0x9114, 0); } catch { }
            }
        } finally { d.Close(); }

        // The report is formatted after Close. Lancer finds its values by matching the
        // "DECLENCHEMENTS  :" and "Numero de serie :" labels, so renaming either label breaks that
        // parsing.
        var r = new StringBuilder(); byte[] v;
        if (props.TryGetValue(0xD1AF, out v)) {
            r.AppendLine("  Numero de serie : " + Serie(Encoding.ASCII.GetString(v)));
        }
        // A count needs at least 4 value bytes; only the first four are read. Otherwise the logged
        // step codes and the number of properties received are appended.
        if (props.TryGetValue(0xD1AC, out v) && v.Length >= 4) {
            r.AppendLine("  DECLENCHEMENTS  : " + BitConverter.ToUInt32(v, 0));
        } else {
            r.AppendLine("  Compteur non transmis par le boitier.");
            r.AppendLine("  Details a me copier :");
            r.Append(t);
            r.AppendLine("  Proprietes recues : " + props.Count);
        }
        return r.ToString();
    }
}

/// <summary>
/// One successful reading, built by Lancer and rendered as one PDF page each.
/// </summary>
public class Lecture {
    public string Modele;
    public string Serie;
    public long Nombre;
    public DateTime Date;

    // Durée de vie annoncée ; 0 quand le modèle ne la donne pas.
    public long Annonce {
        get {
            // Normalises the model name: uppercase, no spaces or hyphens, MARK shortened to MK.
            // For example, "EOS 5D Mark III" becomes "EOS5DMKIII" and matches the 150,000 rule.
            // "EOS 6D Mark II" becomes "EOS6DMKII" and is caught by the 6D(MKII|M2) test before
            // the plain EOS6D$ rule.
            string m = Regex.Replace(Modele.ToUpperInvariant(), @"[\s\-]", "").Replace("MARK", "MK");
            if (Regex.IsMatch(m, @"7D(MKII|M2)")) { return 200000; }
            if (Regex.IsMatch(m, @"6D(MKII|M2)")) { return 100000; }
            if (Regex.IsMatch(m, @"5DMKIII$")) { return 150000; }
            if (Regex.IsMatch(m, @"EOS7D$")) { return 150000; }
            if (Regex.IsMatch(m, @"EOS(6D|70D|80D)$")) { return 100000; }
            return 0;
        }
    }
}

public static class Pdf {
    /// <summary>
    /// F1 and F2 are the regular and bold fonts bound as objects 3 and 4 in each page's resources;
    /// coordinates are PDF points from the bottom-left corner.
    /// </summary>
    static void Texte(StringBuilder p, string t, double x, double y, double taille, bool gras, string couleur) {
        p.AppendFormat("BT /{0} {1} Tf {2} rg {3} {4} Td ({5}) Tj ET\n",
            gras ? "F2" : "F1", N(taille), couleur, N(x), N(y), Echappe(t));
    }
    static void Rect(StringBuilder p, string couleur, double x, double y, double l, double h) {
        p.AppendFormat("{0} rg {1} {2} {3} {4} re f\n", couleur, N(x), N(y), N(l), N(h));
    }
    /// <summary>
    /// The invariant culture keeps decimal points as dots, which PDF operators require.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    const string Nuit = "0.059 0.094 0.149", Bleu = "0 0.278 0.671", Blanc = "1 1 1", Noir = "0.1 0.1 0.1", Gris = "0.4 0.4 0.4";

    /// <summary>
    /// Writes at most two decimals and drops trailing zeros, so 0.8 gives "0.8" and 495 gives
    /// "495".
    /// </summary>
    static string N(double d) { return d.ToString("0.##", Inv); }

    public static string Milliers(long n) {
        // Groups digits with spaces: 1234567 becomes "1 234 567".
        return n.ToString("#,0", Inv).Replace(",", " ");
    }

    static string Echappe(string s) {
        var b = new StringBuilder();
        // Parentheses and backslashes are escaped for PDF string syntax; characters outside 32–255
        // become '?', because Creer writes the content with the 28591 encoding.
        foreach (char c in s) { if (c == '(' || c == ')' || c == '\\') { b.Append('\\'); } b.Append(c < 32 || c > 255 ? '?' : c); }
        return b.ToString();
    }

    /// <summary>
    /// Lays out an A4 page of 595×842 points. A dark band runs from y 732 to the top, with the logo
    /// drawn as a 76-point square. Table rows start at y 570 and move down 34 points each.
    /// </summary>
    static string Page(Lecture l) {
        var p = new StringBuilder();
        Rect(p, Nuit, 0, 732, 595, 110); Rect(p, Bleu, 0, 728, 595, 4);
        p.Append("q 76 0 0 76 40 749 cm /Logo Do Q\n");
        Texte(p, "Canon Free ShutterCount", 135, 793, 24, true, Blanc);
        Texte(p, "Rapport de lecture du compteur", 135, 767, 13, false, Blanc);
        Texte(p, "Nombre de déclenchements", 50, 680, 16, true, Noir);
        Texte(p, Milliers(l.Nombre), 50, 622, 52, true, Bleu);
        var lignes = new List<string[]>();
        lignes.Add(new[] { "Modèle de l'appareil", l.Modele });
        lignes.Add(new[] { "N° de série", l.Serie });
        lignes.Add(new[] { "Date de lecture", l.Date.ToString("dd/MM/yyyy 'à' HH:mm", Inv) });
        long vie = l.Annonce;
        if (vie > 0) {
            lignes.Add(new[] { "Durée de vie annoncée", Milliers(vie) + " déclenchements" });
            // Percentage with one decimal and a comma: 75,000 of 150,000 gives "50 %".
            lignes.Add(new[] { "Part utilisée", (100.0 * l.Nombre / vie).ToString("0.#", Inv).Replace(".", ",") + " %" });
            lignes.Add(new[] { "Marge théorique", l.Nombre < vie ? Milliers(vie - l.Nombre) + " déclenchements" : "Durée annoncée dépassée" });
        }
        lignes.Add(new[] { "Mode de lecture", "USB, compteur interne du boîtier" });
        double y = 570;
        foreach (var cell in lignes) {
            Texte(p, cell[0], 50, y, 12, false, Gris); Texte(p, cell[1], 240, y, 12, true, Noir);
            Rect(p, "0.85 0.85 0.85", 50, y - 12, 495, 0.8); y -= 34;
        }
        if (vie > 0) {
            y -= 14;
            Rect(p, "0.9 0.9 0.9", 50, y, 495, 14);
            // The bar width is capped at 495 points: 180,000 of 150,000 gives min(1, 1.2) = 1, a
            // full bar, and the row above reads "Durée annoncée dépassée".
            Rect(p, Bleu, 50, y, 495 * Math.Min(1.0, (double)l.Nombre / vie), 14);
            y -= 20;
            Texte(p, "Usure de l'obturateur par rapport à la durée annoncée", 50, y, 10, false, Gris);
        }
        Texte(p, "Valeur indicative, lue au moment indiqué. Ce document n'est pas un certificat Canon.", 50, 120, 10, false, Gris);
        Texte(p, "La durée de vie annoncée est une estimation, pas une garantie.", 50, 105, 10, false, Gris);
        Texte(p, "Logiciel indépendant, non affilié à Canon.", 50, 90, 10, false, Gris);
        return p.ToString();
    }

    // Logo JPEG aplati sur le fond du document ; son encodeur est .NET.
    static byte[] Logo(out int cote) {
        using (Image src = Image.FromStream(
            Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))) {
            using (var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb)) {
                using (Graphics g = Graphics.FromImage(bmp)) {
                    g.Clear(Color.FromArgb(15, 24, 38));
                    g.DrawImage(src, 0, 0, src.Width, src.Height);
                }
                // Only the width is returned; Creer uses it for both Width and Height, so the
                // resource is expected to be square.
                cote = bmp.Width;
                var ms = new MemoryStream();
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Object numbers are fixed: 1 catalog, 2 page tree, 3 and 4 fonts, 5 logo, 6 an empty
    /// dictionary. Each reading i then gets three objects starting at 7+3i: the page, its content
    /// stream, and an empty dictionary. With two readings, the pages are 7 and 10 and the contents
    /// 8 and 11.
    /// </summary>
    public static void Creer(string chemin, IList<Lecture> lectures) {
        var latin = Encoding.GetEncoding(28591);
        // Chaque objet est préparé en mémoire pour calculer les positions du fichier.
        var objets = new List<byte[]>();
        // Wraps data as a stream object whose /Length is the exact byte count of data.
        Func<string, byte[], byte[]> flux = (dico, data) => {
            var ms = new MemoryStream();
            byte[] head = latin.GetBytes("<< " + dico + " /Length " + data.Length + " >>\nstream\n");
            byte[] tail = latin.GetBytes("\nendstream");
            ms.Write(head, 0, head.Length); ms.Write(data, 0, data.Length); ms.Write(tail, 0, tail.Length);
            return ms.ToArray();
        };
        int cote; byte[] logo = Logo(out cote);
        var kids = new StringBuilder();
        // Kids must follow the numbering the loop below creates, or page references would point at
        // the wrong objects.
        for (int i = 0; i < lectures.Count; i++) { kids.Append((7 + i * 3) + " 0 R "); }
        objets.Add(latin.GetBytes("<< /Type /Catalog /Pages 2 0 R >>"));
        objets.Add(latin.GetBytes("<< /Type /Pages /Kids [" + kids + "] /Count " + lectures.Count + " >>"));
        objets.Add(latin.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
        objets.Add(latin.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));
        objets.Add(flux("/Type /XObject /Subtype /Image /Width " + cote + " /Height " + cote
            + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode", logo));
        // Occupies number 6 so the first page lands on 7.
        objets.Add(latin.GetBytes("<< >>"));
        for (int i = 0; i < lectures.Count; i++) {
            int page = 7 + i * 3;
            objets.Add(latin.GetBytes("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842]"
                + " /Resources << /Font << /F1 3 0 R /F2 4 0 R >> /XObject << /Logo 5 0 R >> >> /Contents " + (page + 1) + " 0 R >>"));
            objets.Add(flux("", latin.GetBytes(Page(lectures[i]))));
            objets.Add(latin.GetBytes("<< >>"));
        }
        // Each offset is taken just before "n 0 obj" is written. All text goes through the
        // single-byte encoding, so positions in the file match the byte offsets needed by the
        // table.
        using (var fichier = File.Create(chemin)) {
            Action<string> ecrire = s => { var b = latin.GetBytes(s); fichier.Write(b, 0, b.Length); };
            var offsets = new List<long>();
            ecrire("%PDF-1.4\n");
            for (int i = 0; i < objets.Count; i++) {
                offsets.Add(fichier.Position);
                ecrire((i + 1) + " 0 obj\n");
                fichier.Write(objets[i], 0, objets[i].Length);
                ecrire("\nendobj\n");
            }
            long xref = fichier.Position;
            // Entry 0 is the standard free head. Every entry is 20 bytes: a 10-digit offset, a
            // generation and a type flag.
            ecrire("xref\n0 " + (objets.Count + 1) + "\n0000000000 65535 f \n");
            foreach (long o in offsets) { ecrire(o.ToString("0000000000") + " 00000 n \n"); }
            // startxref points at the "xref" keyword position captured above.
            ecrire("trailer\n<< /Size " + (objets.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        }
    }
}

/// <summary>
/// The worker thread never touches the lectures field; it is replaced on the UI thread once a read
/// finishes.
/// </summary>
class Fenetre : Form {
    readonly Button lire = new Button(), copier = new Button(), pdf = new Button();
    List<Lecture> lectures = new List<Lecture>();
    readonly Label nombre = new Label(), etat = new Label();
    readonly TextBox details = new TextBox();
    static readonly Color Nuit = Color.FromArgb(15, 24, 38), Bleu = Color.FromArgb(0, 71, 171);
    /// <summary>
    /// Height of the header band; Add shifts every body control down by it.
    /// </summary>
    const int H = 92;

    Fenetre() {
        SuspendLayout();
        Text = "Canon Free ShutterCount";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        // L'interface suit la résolution réelle de l'écran.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(520, 640);
        var bande = new Panel { BackColor = Nuit };
        var logo = new PictureBox {
            SizeMode = PictureBoxSizeMode.Zoom,
            Image = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
        };
        logo.SetBounds(20, 10, 72, 72);
        var titre = new Label {
            Text = "Canon Free ShutterCount", ForeColor = Color.White,
            Font = new Font("Segoe UI", 18, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft
        };
        titre.SetBounds(106, 26, 410, 40);
        bande.Controls.AddRange(new Control[] { logo, titre });
        bande.SetBounds(0, 0, 520, H);
        Controls.Add(bande);
        var bleu = new Panel { BackColor = Bleu };
        bleu.SetBounds(0, H, 520, 3);
        Controls.Add(bleu);
        var creditTexte = new Label {
            Text = "Créé par Atelier Exemple :", UseMnemonic = false,
            Font = new Font("Segoe UI", 11), TextAlign = ContentAlignment.MiddleRight
        };
        creditTexte.SetBounds(20, 592, 280, 30);
        var lien = new Label {
            Text = "www.atelier-exemple.example", ForeColor = Bleu, Cursor = Cursors.Hand,
            Font = new Font("Segoe UI", 11, FontStyle.Underline), TextAlign = ContentAlignment.MiddleLeft
        };
        // Any failure to open the link is ignored.
        lien.Click += (s, e) => { try { Process.Start("https://www.atelier-exemple.example"); } catch { } };
        lien.SetBounds(300, 592, 200, 30);
        Controls.Add(creditTexte); Controls.Add(lien);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        Font = new Font("Segoe UI", 11);

        Add(new Label { Text = "Nombre de déclenchements", Font = new Font("Segoe UI", 16, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter },
            20, 20, 480, 40);
        nombre.Text = "—";
        nombre.Font = new Font("Segoe UI", 48, FontStyle.Bold);
        nombre.ForeColor = Bleu;
        nombre.TextAlign = ContentAlignment.MiddleCenter;
        Add(nombre, 20, 70, 480, 100);
        etat.Text = "Allumez le boîtier, branchez-le en USB et coupez le Wi-Fi.";
        etat.TextAlign = ContentAlignment.MiddleCenter;
        Add(etat, 20, 175, 480, 50);
        lire.Text = "Lire le compteur";
        lire.Font = new Font("Segoe UI", 13, FontStyle.Bold);
        lire.BackColor = Bleu; lire.ForeColor = Color.White; lire.FlatStyle = FlatStyle.Flat;
        lire.Click += (s, e) => Lancer();
        Add(lire, 60, 235, 400, 52);
        copier.Text = "Copier le résultat"; copier.Enabled = false;
        copier.Click += (s, e) => { Clipboard.SetText(details.Text); etat.Text = "Résultat copié."; };
        Add(copier, 60, 298, 195, 40);
        pdf.Text = "Créer le PDF"; pdf.Enabled = false;
        pdf.Click += (s, e) => Enregistrer();
        Add(pdf, 265, 298, 195, 40);
        details.Multiline = true; details.ReadOnly = true; details.ScrollBars = ScrollBars.Vertical;
        details.Font = new Font("Consolas", 10);
        Add(details, 20, 360, 480, 120);
        // Enter triggers a read.
        AcceptButton = lire;
        ResumeLayout(false);
    }

    void Add(Control c, int x, int y, int w, int h) { c.SetBounds(x, y + H, w, h); Controls.Add(c); }

    /// <summary>
    /// Buttons stay disabled until the worker reports back, so reads cannot overlap. Results are
    /// gathered in locals and applied in one BeginInvoke, because controls may only be changed on
    /// their own thread.
    /// </summary>
    void Lancer() {
        lire.Enabled = false; copier.Enabled = false; pdf.Enabled = false;
        nombre.Text = "…"; etat.Text = "Lecture en cours…"; details.Text = "";
        var tache = new Thread(delegate() {
            var texte = new StringBuilder();
            var lus = new List<Lecture>();
            string chiffre = null;
            string message = "Compteur non lu. Voir les détails.";
            try {
                var cameras = Canon.List();
                if (cameras.Count == 0) { message = "Aucun boîtier Canon détecté."; }
                foreach (string[] c in cameras) {
                    texte.AppendLine(c[1]);
                    try {
                        string r = Canon.Count(c[0]);
                        texte.AppendLine(r);
                        // Depends on the labels written by Canon.Count. With several cameras,
                        // chiffre keeps the last match until it is cleared below.
                        Match m = Regex.Match(r, @"DECLENCHEMENTS\s*:\s*(\d+)");
                        if (m.Success) {
                            chiffre = m.Groups[1].Value;
                            Match mn = Regex.Match(r, @"Numero de serie : ([^\r\n]+)");
                            lus.Add(new Lecture { Modele = c[1],
                                Serie = mn.Success ? mn.Groups[1].Value.Trim() : "Non communiqué",
                                Nombre = long.Parse(chiffre), Date = DateTime.Now });
                            message = cameras.Count == 1 ? c[1] : "Plusieurs boîtiers : voir les détails.";
                        }
                    } catch (Exception ex) { texte.AppendLine("  Erreur : " + ex.GetBaseException().Message); }
                }
                if (cameras.Count == 1 && lus.Count == 1) {
                    message = lus[0].Modele + "\r\nN° de série : " + lus[0].Serie;
                }
                // With several cameras, the large display falls back to "—" and the per-camera
                // results remain in the details box.
                if (cameras.Count > 1) { chiffre = null; }
                else if (cameras.Count == 1 && chiffre == null && cameras[0][1].Contains("6D Mark II")) {
                    message = "6D Mark II : compteur probablement non accessible.";
                }
            } catch (Exception ex) { texte.AppendLine("Erreur : " + ex.GetBaseException().Message); }
            BeginInvoke(new MethodInvoker(delegate {
                nombre.Text = chiffre ?? "—";
                etat.Text = message;
                // Line breaks are normalised to CRLF so the multiline TextBox shows them.
                details.Text = Regex.Replace(texte.ToString(), @"\r?\n", "\r\n");
                copier.Enabled = details.TextLength > 0;
                lectures = lus;
                pdf.Enabled = lus.Count > 0;
                lire.Enabled = true;
            }));
        });
        // The COM objects created by Canon.List and Canon.Count live in this thread, which runs as
        // an STA.
        tache.SetApartmentState(ApartmentState.STA);
        tache.IsBackground = true;
        tache.Start();
    }

    void Enregistrer() {
        // The file name comes from the first reading only, while every reading is written as its
        // own page.
        Lecture l = lectures[0];
        string nom = "ShutterCount " + l.Modele + " " + l.Serie + " "
            + l.Date.ToString("yyyy-MM-dd") + ".pdf";
        // Characters not allowed in file names become '-'.
        foreach (char c in Path.GetInvalidFileNameChars()) { nom = nom.Replace(c, '-'); }
        using (var dlg = new SaveFileDialog {
            Filter = "Document PDF (*.pdf)|*.pdf", FileName = nom
        }) {
            if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
            try {
                Pdf.Creer(dlg.FileName, lectures);
                etat.Text = "PDF créé. Joignez-le à votre mail.";
                // Opens Explorer with the new file selected.
                Process.Start("explorer.exe", "/select,\"" + dlg.FileName + "\"");
            } catch (Exception ex) {
                MessageBox.Show(this, "PDF non créé : " + ex.Message, Text);
            }
        }
    }

    // Nécessaire pour une bonne netteté sur les écrans modernes.
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    /// <summary>
    /// The UI thread must be an STA for Windows Forms, including the clipboard and the save dialog.
    /// </summary>
    [STAThread]
    static void Main() {
        // Guarded so that a failed DPI call does not stop start-up.
        try { SetProcessDPIAware(); } catch { }
        Canon.JournalPath = Path.Combine(Path.GetTempPath(), "LireCompteur.log");
        Application.EnableVisualStyles();
        Application.Run(new Fenetre());
    }
}
