/*
 * Drives the program's window through reflection. Each test first writes device lines to a
 * temporary file and names that file in WPD_DEVICES, which the WPD double reads. It then checks
 * the labels, the details text, the clipboard and the PDF button. The other tests call Pdf.Creer,
 * Canon.Parse, Canon.Serie and Lecture.Annonce directly: the PDF test checks the file structure
 * and page text, and the others check record parsing, serial formatting and announced lifetimes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// WPD_DEVICES est commun au processus : les tests passent l'un après l'autre.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Tests {
    /// <summary>
    /// Each line is id|name|counter|serial for the double. Eos7D sends serial "-1", SansCompteur
    /// sends no counter, and Autre differs by its vid part, for which the window reports no Canon
    /// body.
    /// </summary>
    const string Eos5D = @"\\?\usb#vid_04a9&pid_3250#1#{x}|Canon EOS 5D Mark III|48213|1234567890";
    const string Eos7D = @"\\?\usb#vid_04a9&pid_3217#2#{x}|Canon EOS 7D|150|-1";
    const string SansCompteur = @"\\?\usb#vid_04a9&pid_3250#3#{x}|Canon EOS 6D||42";
    const string Autre = @"\\?\usb#vid_1d6b&pid_0104#4#{x}|Lecteur USB|1000|9999";

    /// <summary>
    /// GetField returns null for an unknown name, so a renamed field makes this throw
    /// NullReferenceException rather than fail an assertion.
    /// </summary>
    static T Champ<T>(Form f, string nom) {
        return (T)f.GetType().GetField(nom, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
    }

    // La fenêtre du programme, après un clic sur « Lire le compteur » avec ces appareils branchés.
    static Form Lire(params string[] appareils) {
        // The double rereads this file at each manager call, so it must exist until the read ends.
        string fichier = Path.GetTempFileName();
        File.WriteAllLines(fichier, appareils);
        Environment.SetEnvironmentVariable("WPD_DEVICES", fichier);
        // Passing true lets Activator use a non-public parameterless constructor of Fenetre.
        var f = (Form)Activator.CreateInstance(typeof(Canon).Assembly.GetType("Fenetre"), true);
        f.Show();
        Button lire = Champ<Button>(f, "lire");
        lire.PerformClick();
        // The read re-enables lire when it ends; DoEvents pumps messages so that can happen. After
        // 30 seconds the loop gives up and the assertions decide.
        DateTime fin = DateTime.Now.AddSeconds(30);
        while (!lire.Enabled && DateTime.Now < fin) { Application.DoEvents(); Thread.Sleep(10); }
        File.Delete(fichier);
        return f;
    }

    /// <summary>
    /// Each row gives the devices, the nombre label, the etat label, a text expected inside details
    /// and whether pdf is enabled. In the last row the counter field is empty, so Propriete returns
    /// null for 0xD1AC and only the serial record is queued, giving "Proprietes recues : 1".
    /// </summary>
    [Theory]
    [InlineData(new[] { Eos5D, Autre }, "48213", "Canon EOS 5D Mark III\r\nN° de série : 1234567890", "  Numero de serie : 1234567890\r\n  DECLENCHEMENTS  : 48213", true)]
    [InlineData(new[] { Eos5D, Eos7D }, "—", "Plusieurs boîtiers : voir les détails.", "Canon EOS 7D\r\n  Numero de serie : 4294967295\r\n  DECLENCHEMENTS  : 150", true)]
    [InlineData(new[] { Autre }, "—", "Aucun boîtier Canon détecté.", "", false)]
    [InlineData(new[] { SansCompteur }, "—", "Compteur non lu. Voir les détails.", "Compteur non transmis par le boitier.\r\n  Details a me copier :\r\n  Mode distant   : 0x2001\r\n  Mode evenement : 0x2001\r\n  Demande 0xD1AC : 0x2001\r\n  Demande 0xD1AF : 0x2001\r\n  Proprietes recues : 1", false)]
    public void LireLeCompteur(string[] appareils, string nombre, string etat, string details, bool pdf) {
        using (Form f = Lire(appareils)) {
            Assert.Equal(nombre, Champ<Label>(f, "nombre").Text);
            Assert.Equal(etat, Champ<Label>(f, "etat").Text);
            Assert.Contains(details, Champ<TextBox>(f, "details").Text);
            Assert.Equal(pdf, Champ<Button>(f, "pdf").Enabled);
        }
    }

    [Fact]
    public void CopierLeResultat() {
        using (Form f = Lire(Eos5D)) {
            Champ<Button>(f, "copier").PerformClick();
            Assert.Equal(Champ<TextBox>(f, "details").Text, Clipboard.GetText());
            Assert.Equal("Résultat copié.", Champ<Label>(f, "etat").Text);
        }
    }

    [Fact]
    public void CreerLePdf() {
        // Code page 28591 maps each byte to one char, so string offsets equal byte offsets, as the
        // xref check needs.
        string chemin = Path.GetTempFileName();
        Pdf.Creer(chemin, new List<Lecture> {
            new Lecture { Modele = "Canon EOS 5D Mark III", Serie = "1234567890", Nombre = 48213, Date = DateTime.Now },
            new Lecture { Modele = "Canon EOS 7D", Serie = "0000000042", Nombre = 1234567, Date = DateTime.Now } });
        string pdf = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(chemin));
        File.Delete(chemin);
        Assert.StartsWith("%PDF-1.4\n", pdf);
        Assert.Contains("/Count 2", pdf);
        Assert.Equal(2, Regex.Matches(pdf, @"/Type /Page\b").Count);
        // Each xref entry must point at its "n 0 obj" header. For example, entry i = 9 reads 2 + 6
        // = 8 characters and expects "10 0 obj"; two pages give 12 objects.
        int xref = int.Parse(Regex.Match(pdf, @"startxref\n(\d+)").Groups[1].Value);
        MatchCollection entrees = Regex.Matches(pdf.Substring(xref), @"(\d{10}) 00000 n \n");
        Assert.Equal(12, entrees.Count);
        for (int i = 0; i < entrees.Count; i++) {
            Assert.Equal((i + 1) + " 0 obj", pdf.Substring(int.Parse(entrees[i].Groups[1].Value), (i + 1).ToString().Length + 6));
        }
        // Contenus des pages : objets 8 et 11.
        string page1 = pdf.Substring(pdf.IndexOf("8 0 obj"), pdf.IndexOf("9 0 obj") - pdf.IndexOf("8 0 obj"));
        // Counts are grouped by thousands with a space. The 5D Mark III is announced at 150000.
        // The 7D's 1234567 is above its 150000, hence the exceeded text on page 2.
        Assert.Contains("(48 213) Tj", page1);
        Assert.Contains("(Canon EOS 5D Mark III) Tj", page1);
        Assert.Contains("(150 000 déclenchements) Tj", page1);
        string page2 = pdf.Substring(pdf.IndexOf("11 0 obj"));
        Assert.Contains("(1 234 567) Tj", page2);
        Assert.Contains("(Durée annoncée dépassée) Tj", page2);
    }

    /// <summary>
    /// This writes size, attribute, code and value with BitConverter, in the same layout the double
    /// queues: a 4-byte value gives size 16 = 12 + 4.
    /// </summary>
    static byte[] Enregistrement(int taille, uint attr, uint code, byte[] valeur) {
        var b = new List<byte>(BitConverter.GetBytes(taille));
        b.AddRange(BitConverter.GetBytes(attr)); b.AddRange(BitConverter.GetBytes(code)); b.AddRange(valeur);
        return b.ToArray();
    }

    // Un enregistrement de cette taille et de cet attribut, suivi de tant d'octets, placé entre le
    // compteur et le numéro de série, arrête ou non le découpage.
    [Theory]
    [InlineData(4, 0xC189u, 0, 1)]      // taille inférieure à 8
    [InlineData(16, 0u, 8, 1)]          // attribut nul
    [InlineData(1000, 0xC189u, 4, 1)]   // taille au-delà du flux
    [InlineData(12, 0xC18Au, 4, 2)]     // autre attribut : sauté
    [InlineData(8, 0xC189u, 0, 2)]      // trop court pour une propriété : sauté
    public void Parse(int taille, uint attr, int suite, int proprietes) {
        // The counter record comes first, so it is always read. The serial record (22 = 12 + 10
        // bytes) is read only when the record under test is skipped, giving two properties;
        // otherwise parsing stops before it, giving one.
        var flux = new List<byte>(Enregistrement(16, 0xC189, 0xD1AC, BitConverter.GetBytes(48213)));
        flux.AddRange(BitConverter.GetBytes(taille)); flux.AddRange(BitConverter.GetBytes(attr)); flux.AddRange(new byte[suite]);
        flux.AddRange(Enregistrement(22, 0xC189, 0xD1AF, Encoding.ASCII.GetBytes("123456\0\0\0\0")));
        var props = new Dictionary<uint, byte[]>();
        Canon.Parse(flux.ToArray(), props);
        Assert.Equal(proprietes, props.Count);
        Assert.Equal(48213u, BitConverter.ToUInt32(props[0xD1AC], 0));
        if (proprietes == 2) { Assert.Equal("123456\0\0\0\0", Encoding.ASCII.GetString(props[0xD1AF])); }
    }

    [Theory]
    [InlineData("1234567890\0\0", "1234567890")]
    [InlineData(" 42 ", "0000000042")]
    [InlineData("-1", "4294967295")]
    [InlineData("-9999999999", "-9999999999")]
    [InlineData("AB-12\0x", "AB-12")]
    public void Serie(string brut, string affiche) {
        // The expected values cut at the first NUL and trim spaces. A number is padded to ten
        // digits, and "-1" shows as its unsigned form 4294967295. A value outside the uint range
        // is kept as written.
        Assert.Equal(affiche, Canon.Serie(brut));
    }

    [Theory]
    [InlineData("Canon EOS 7D Mark II", 200000)]
    [InlineData("Canon EOS 6D Mark II", 100000)]
    [InlineData("Canon EOS 5D Mark III", 150000)]
    [InlineData("Canon EOS 5D Mark IV", 0)]
    [InlineData("Canon EOS 7D", 150000)]
    [InlineData("Canon EOS-80D", 100000)]
    [InlineData("Canon EOS 800D", 0)]
    public void Annonce(string modele, long vie) {
        // An unknown model, such as "Canon EOS 5D Mark IV" or "Canon EOS 800D", is expected to
        // give 0. "Canon EOS-80D" with a hyphen still gives 100000.
        Assert.Equal(vie, new Lecture { Modele = modele }.Annonce);
    }
}
