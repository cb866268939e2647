using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// L'installateur du programme : il extrait paquet.zip, joint à l'installateur
/// comme ressource, dans un dossier propre à l'utilisateur et crée les raccourcis.
/// Si tous les éléments du zip sont rangés sous un même dossier, ce dossier
/// est enlevé ; RattrapageFacile.exe doit alors se trouver à la racine.
///
///     Installateur.exe /silencieux
///         installe sans poser de question, sans raccourcis et sans lancer
///         le programme ; en cas d'échec, la raison s'écrit sur la sortie d'erreur.
///
///     /dossier=CHEMIN
///         choisit où installer, au lieu du dossier par défaut.
///
/// Codes de sortie :
///         Code 0 : installé.
///         Code 1 : refusé.
///         Code 2 : le programme est encore ouvert.
///         Code 3 : l'installation n'a pas pu se faire.
/// </summary>
internal static class Installateur
{
    [STAThread]
    private static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        string titre = Config.Titre;
        // Only the exact, case-matching argument "/silencieux" switches to silent mode.
        bool silencieux = Array.IndexOf(args, "/silencieux") >= 0;

        string dossier = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", titre);

        foreach (string arg in args)
            if (arg.StartsWith("/dossier="))
                dossier = arg.Substring(9);

        string programme = Path.Combine(dossier, Config.Programme);

        // In silent mode, only the confirmation is skipped; the running-program check reports on stderr.
        if (!silencieux)
        {
            if (MessageBox.Show("Installer " + titre + " sur cet ordinateur ?\n\n"
                + "Dossier : " + dossier, titre,
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return 1;
        }
        // Le programme ouvert retient le dossier : à refermer d'abord.
        if (Process.GetProcessesByName(
            Path.GetFileNameWithoutExtension(Config.Programme)).Length > 0)
        {
            string message = titre + " est ouvert. Ferme-le, puis relance l'installation.";
            if (silencieux) { Console.Error.WriteLine(message); return 2; }
            MessageBox.Show(message, titre, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 2;
        }

        try
        {
            Directory.CreateDirectory(dossier);
            // The resource name must match "paquet.zip" exactly. Any failure to open or read it is
            // caught below and reported as exit code 3.
            using (Stream flux = Assembly.GetExecutingAssembly().GetManifestResourceStream("paquet.zip"))
            using (ZipArchive archive = new ZipArchive(flux, ZipArchiveMode.Read))
            {
                // Certains zips listent d'abord le nom du dossier : on l'enlève.
                List<string> noms = archive.Entries.Select(e => e.FullName.Replace('/', '\\'))
                    .Where(n => n.Length > 0).ToList();
                // Stripping one common top folder: for entries "app\" and
                // "app\RattrapageFacile.exe", premier is "app\" and both lose it. A single entry
                // outside "app\" keeps every path as it is.
                string premier = noms.Count > 0 && noms[0].Contains('\\')
                    ? noms[0].Substring(0, noms[0].IndexOf('\\') + 1) : null;
                bool enleverPremier = premier != null
                    && noms.All(n => n.StartsWith(premier, StringComparison.Ordinal));

                // The trailing separator stops a sibling such as "...\Rattrapage Facile2" from
                // passing the prefix test for "...\Rattrapage Facile".
                string racine = Path.GetFullPath(dossier).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (ZipArchiveEntry entree in archive.Entries)
                {
                    string rel = entree.FullName.Replace('/', '\\');
                    // Stripping happens per entry with the same prefix that was tested above, so
                    // every path loses exactly premier.Length characters.
                    if (enleverPremier) rel = rel.Substring(premier.Length);
                    if (rel.Length == 0) continue;

                    string cible = Path.GetFullPath(Path.Combine(dossier, rel));
                    // Par acquit de conscience : rien ne peut sortir du dossier.
                    if (!cible.StartsWith(racine, StringComparison.OrdinalIgnoreCase)) continue;

                    // Zip directory entries end with a separator; they only create the folder and
                    // carry no data to extract.
                    if (rel.EndsWith("\\")) { Directory.CreateDirectory(cible); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(cible));
                    // Quelque chose retient peut-être encore le fichier (Windows
                    // peu pressé, programme resté ouvert) : on renouvelle l'essai.
                    for (int essai = 0; ; essai++)
                    {
                        // This allows six attempts with five 2-second waits, about 10 seconds in
                        // all. The sixth IOException is rethrown and ends as exit code 3.
                        try { entree.ExtractToFile(cible, true); break; }
                        catch (IOException) { if (essai >= 5) throw; Thread.Sleep(2000); }
                    }
                }
            }

            // This check comes after stripping, so the program must sit at the archive root once
            // any common folder is removed.
            if (!File.Exists(programme))
                throw new FileNotFoundException(Config.Programme + " manque après l'installation.");

            if (!silencieux)
            {
                // Shortcuts are made only after the program file is confirmed present. A failure
                // here is swallowed inside Raccourci and does not change the exit code.
                Raccourci(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                    titre + ".lnk"), programme, dossier);
                Raccourci(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    titre + ".lnk"), programme, dossier);
            }
        }
        catch (Exception ex)
        {
            if (silencieux) { Console.Error.WriteLine(ex.Message); return 3; }
            MessageBox.Show("L'installation n'a pas pu se faire :\n" + ex.Message, titre,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 3;
        }

        if (silencieux)
            return 0;
        // The program is launched from its own folder so that relative paths resolve there, the
        // same as with the shortcuts.
        Process.Start(new ProcessStartInfo(programme) { WorkingDirectory = dossier, UseShellExecute = true });
        return 0;
    }

    /// <summary>Crée un raccourci .lnk sans référence COM, par réflexion.
    /// Un échec est ignoré.</summary>
    private static void Raccourci(string lien, string cible, string dossier)
    {
        try
        {
            Type typeShell = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(typeShell);
            object raccourci = typeShell.InvokeMember("CreateShortcut",
                BindingFlags.InvokeMethod, null, shell, new object[] { lien });
            Type typeLien = raccourci.GetType();
            typeLien.InvokeMember("TargetPath", BindingFlags.SetProperty, null, raccourci, new object[] { cible });
            typeLien.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, raccourci, new object[] { dossier });
            // ",0" selects the first icon embedded in the executable.
            typeLien.InvokeMember("IconLocation", BindingFlags.SetProperty, null, raccourci, new object[] { cible + ",0" });
            typeLien.InvokeMember("Save", BindingFlags.InvokeMethod, null, raccourci, null);
            // The COM objects are released explicitly so the shortcut and shell are not held until
            // garbage collection.
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(raccourci);
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
        catch { /* pas de raccourci : le programme reste utilisable via son dossier */ }
    }
}

/// <summary>Le nom du programme (le chemin du programme s'en déduit).</summary>
internal static class Config
{
    public const string Titre = "Rattrapage Facile";
    public const string Programme = "RattrapageFacile.exe";
}
