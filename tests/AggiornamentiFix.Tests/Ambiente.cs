/*
 * Builds a disposable environment for the update program. It writes the settings next to the
 * program's assembly, creates patch folders there, makes an install folder under a unique temp
 * root and registers that install path through a shell script. The constructor writes the settings
 * and resets the folders before forcing FrmAggiorna's static constructor, so the statics see them.
 * Tests add files and scripts with Scrivi and Script, then read results through Registro and Log.
 * Dispose removes the registry folder and the temp root.
 */
using AggiornamentiRegistriTelematici;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace AggiornamentiFix.Tests
{
    /// <summary>
    /// Lays out what the program finds beside AggiornamentiFix.exe (Impostazioni.xml, the patch
    /// folders) and the install folder recorded in the registry by the stand-in, once per run:
    /// FrmAggiorna reads its static fields on first use.
    /// </summary>
    public class Ambiente : IDisposable
    {
        public readonly string Prg = Path.GetDirectoryName(typeof(FrmAggiorna).Assembly.Location);
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each instance gets its own root.
        /// </summary>
        public readonly string Radice = Path.Combine(Path.GetTempPath(), "aggiornafix-" + Guid.NewGuid().ToString("N"));
        public string Installazione { get { return Path.Combine(Radice, "install"); } }
        public string Predefinita { get { return Path.Combine(Radice, "predefinita"); } }
        /// <summary>The subkey the stand-in makes: Mono keeps a registry key as a folder.</summary>
        string Chiave { get { return "/etc/mono/registry/ClassesRoot/installer/assemblies/" + Path.Combine(Installazione, "ProdottoProva.exe").Replace('/', '|'); } }

        public Ambiente()
        {
            // Must run before the class constructor below. CartellaDefaultInstallazione points
            // inside Radice, so Pulisci and Dispose remove it too.
            File.WriteAllText(Path.Combine(Prg, "Impostazioni.xml"),
                "<Impostazioni>\n<NomeExe>ProdottoProva.exe</NomeExe>\n<Descrizione_Prodotto>Prodotto di prova</Descrizione_Prodotto>\n" +
                "<Cartella_Aggiorna>Aggiorna</Cartella_Aggiorna>\n<Cartella_Aggiungi>Aggiungi</Cartella_Aggiungi>\n<Cartella_Esegui>Esegui</Cartella_Esegui>\n" +
                "<SottoCartelle_Aggiungi>Moduli;;Nuova;Assente;</SottoCartelle_Aggiungi>\n<Descrizione_Aggiornamento> Riavviare il prodotto.</Descrizione_Aggiornamento>\n" +
                "<CartellaDefaultInstallazione>" + Predefinita + "</CartellaDefaultInstallazione>\n" +
                "<DefaultInstallazioneNET>primo.sh uno due;secondo.sh</DefaultInstallazioneNET>\n</Impostazioni>\n");
            Pulisci();
            Esegui("sh", Path.Combine(Prg, "registra-installazione.sh") + " " + Path.Combine(Installazione, "ProdottoProva.exe"));
            // If the static constructor has already run, this does nothing, so a second Ambiente
            // does not make the statics reread the settings.
            RuntimeHelpers.RunClassConstructor(typeof(FrmAggiorna).TypeHandle);
        }

        /// <summary>An empty install folder holding only the product, empty patch folders, no log.</summary>
        public void Pulisci()
        {
            if (Directory.Exists(Radice))
                Directory.Delete(Radice, true);
            // Scrivi also recreates the install folder that the delete above removed.
            Scrivi(Path.Combine(Installazione, "ProdottoProva.exe"), "");
            // Moduli and Nuova match names in SottoCartelle_Aggiungi, so folders left by an
            // earlier test are removed.
            foreach (string c in new[] { "Aggiorna", "Aggiungi", "Esegui", "Moduli", "Nuova" })
                if (Directory.Exists(Path.Combine(Prg, c)))
                    Directory.Delete(Path.Combine(Prg, c), true);
            foreach (string c in new[] { "Aggiorna", "Aggiungi", "Esegui" })
                Directory.CreateDirectory(Path.Combine(Prg, c));
            File.Delete(Path.Combine(Prg, "Log_AggiornaFix.txt"));
        }

        public void Scrivi(string percorso, string testo)
        {
            // Creates any missing parent folders first.
            Directory.CreateDirectory(Path.GetDirectoryName(percorso));
            File.WriteAllText(percorso, testo);
        }

        /// <summary>A script that appends its path and arguments to Registro() and exits with codice.</summary>
        public void Script(string percorso, int codice)
        {
            // The log sits under Radice, so Pulisci clears it between tests.
            Scrivi(percorso, "#!/bin/sh\necho $0 $* >> " + Path.Combine(Radice, "registro.txt") + "\nexit " + codice + "\n");
            Esegui("chmod", "+x " + percorso);
        }

        public string[] Registro()
        {
            string registro = Path.Combine(Radice, "registro.txt");
            // Gives an empty array when no script has run.
            return File.Exists(registro) ? File.ReadAllLines(registro) : new string[0];
        }

        public string Log()
        {
            // Throws if the program has written no log since the last Pulisci.
            return File.ReadAllText(Path.Combine(Prg, "Log_AggiornaFix.txt"));
        }

        static void Esegui(string programma, string argomenti)
        {
            // Waits for exit, so the process's effects exist when this returns.
            using (Process p = Process.Start(new ProcessStartInfo(programma, argomenti) { UseShellExecute = false }))
                p.WaitForExit();
        }

        public void Dispose()
        {
            Directory.Delete(Chiave);
            Directory.Delete(Radice, true);
        }
    }
}
