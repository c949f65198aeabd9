/*
 * xUnit tests that drive FrmAggiorna against an installation folder and a patch folder set up by
 * the shared Ambiente fixture, and check file contents, log lines and which scripts ran.
 * Construction with true is expected to finish the whole update before returning, so most tests
 * build the form, dispose it, and only then assert. Scripts launched by the form are observed
 * through Registro, so those tests poll and wait.
 */
using AggiornamentiRegistriTelematici;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace AggiornamentiFix.Tests
{
    public class FrmAggiornaTests : IClassFixture<Ambiente>
    {
        readonly Ambiente a;

        /// <summary>
        /// xUnit builds a new instance for each test, so Pulisci runs before every test while the
        /// fixture itself is shared.
        /// </summary>
        public FrmAggiornaTests(Ambiente ambiente)
        {
            a = ambiente;
            a.Pulisci();
        }

        string Installato(string nome) { return Path.Combine(a.Installazione, nome); }
        string Patch(string nome) { return Path.Combine(a.Prg, nome); }

        [Fact]
        public void Avvio_MostraTitoloImmagineEPulsanteAggiorna()
        {
            using (var f = new FrmAggiorna(false))
            {
                f.Show();
                Assert.Equal("Prodotto di prova", f.Text);
                Assert.NotNull(((PictureBox)f.Controls["pictureBox1"]).Image);
                Assert.True(f.Controls["button1"].Visible);
                Assert.Equal("Aggiorna", f.Controls["button1"].Text);
                Assert.False(f.Controls["button2"].Visible);
            }
        }

        [Fact]
        public void LeggiConfig_PrimaOccorrenzaNonRifilata_SenzaChiusuraOFileVuota()
        {
            // The configuration file is saved and rewritten in finally so that later tests read
            // the original settings.
            string xml = Patch("Impostazioni.xml"), salvato = File.ReadAllText(xml);
            try
            {
                // Expected: " uno " for A, because only the first occurrence counts and spaces are
                // kept. B has no closing tag and C is absent, so both give an empty string. After
                // the file is deleted, A also gives an empty string and an error is logged.
                File.WriteAllText(xml, "<A> uno </A><A>due</A><B>aperta");
                Assert.Equal(" uno ", FrmAggiorna.leggiConfig("A"));
                Assert.Equal("", FrmAggiorna.leggiConfig("B"));
                Assert.Equal("", FrmAggiorna.leggiConfig("C"));
                File.Delete(xml);
                Assert.Equal("", FrmAggiorna.leggiConfig("A"));
                Assert.Contains("ERRORE leggiConfig: Key = A", a.Log());
            }
            finally
            {
                File.WriteAllText(xml, salvato);
            }
        }

        [Fact]
        public void CartellaInstallazione_DalRegistro_AltrimentiPredefinita()
        {
            Assert.Equal(a.Installazione, FrmAggiorna.CartellaInstallazioneProdotto);
            // The default folder is returned when the executable is not registered, when it is
            // registered but its file is gone, or when the registry key itself is missing.
            Assert.Equal(a.Predefinita, FrmAggiorna.getCartellaInstallazioneProdotto("Assente.exe"));
            File.Delete(Installato("ProdottoProva.exe"));
            Assert.Equal(a.Predefinita, FrmAggiorna.getCartellaInstallazioneProdotto("ProdottoProva.exe"));
            // Under Mono this registry key is kept as a directory, so moving the directory removes
            // the key until finally moves it back.
            string chiave = "/etc/mono/registry/ClassesRoot/installer", spostata = chiave + "-spostata";
            Directory.Move(chiave, spostata);
            try
            {
                Assert.Equal(a.Predefinita, FrmAggiorna.getCartellaInstallazioneProdotto("ProdottoProva.exe"));
            }
            finally
            {
                Directory.Move(spostata, chiave);
            }
        }

        [Fact]
        public void Aggiorna_SovrascriveUnaVoltaOgniFileOmonimo_AncheNelleSottocartelle()
        {
            // Four copies with the same name at different depths. Each one must be overwritten,
            // with exactly one log line each. A file with a different name in the same folder must
            // stay untouched.
            string[] copie = { "lib.dll", "Sub1/lib.dll", "Sub1/Deep/lib.dll", "Other/lib.dll" };
            foreach (string c in copie)
                a.Scrivi(Installato(c), "vecchio");
            a.Scrivi(Installato("Other/altro.dll"), "vecchio");
            a.Scrivi(Patch("Aggiorna/lib.dll"), "nuovo");

            new FrmAggiorna(true).Dispose();

            string[] log = a.Log().Split('\n');
            foreach (string c in copie)
            {
                Assert.Equal("nuovo", File.ReadAllText(Installato(c)));
                Assert.Single(log, r => r.TrimEnd().EndsWith("aggiornato file->" + Patch("Aggiorna/lib.dll") + " su " + Installato(c)));
            }
            Assert.Equal("vecchio", File.ReadAllText(Installato("Other/altro.dll")));
        }

        [Fact]
        public void Aggiungi_CartelleNominateCreateSeMancanti_AggiungiNellaRadice_AssentePassata()
        {
            // The Moduli folder already exists and Nuova does not. Nuova must be created, the old
            // file in Moduli must survive, and the contents of Aggiungi go to the installation
            // root. Across the three folders, three "aggiunto" log lines are expected.
            a.Scrivi(Installato("Moduli/vecchio.txt"), "vecchio");
            a.Scrivi(Patch("Moduli/m.txt"), "m");
            a.Scrivi(Patch("Nuova/n.txt"), "n");
            a.Scrivi(Patch("Aggiungi/r.txt"), "r");

            using (var f = new FrmAggiorna(true))
                Assert.StartsWith("AGGIORNAMENTO EFFETTUATO", f.Controls["button2"].Text);

            Assert.Equal("m", File.ReadAllText(Installato("Moduli/m.txt")));
            Assert.Equal("vecchio", File.ReadAllText(Installato("Moduli/vecchio.txt")));
            Assert.Equal("n", File.ReadAllText(Installato("Nuova/n.txt")));
            Assert.Equal("r", File.ReadAllText(Installato("r.txt")));
            Assert.False(Directory.Exists(Installato("Assente")));
            Assert.Equal(3, a.Log().Split('\n').Count(r => r.Contains("aggiunto e aggiornato file->")));
        }

        [Fact]
        public void CartellePatchMancanti_PassateAggiornamentoCompleto()
        {
            // Even with the Aggiorna, Aggiungi and Esegui folders removed, the update still
            // reports success and copies the other folders.
            foreach (string c in new[] { "Aggiorna", "Aggiungi", "Esegui" })
                Directory.Delete(Patch(c), true);
            a.Scrivi(Patch("Moduli/m.txt"), "m");

            using (var f = new FrmAggiorna(true))
                Assert.StartsWith("AGGIORNAMENTO EFFETTUATO", f.Controls["button2"].Text);

            Assert.Equal("m", File.ReadAllText(Installato("Moduli/m.txt")));
        }

        [Fact]
        public void Esegui_SovrascriveEAvviaUnaVoltaIlFileNellaSottocartella()
        {
            a.Scrivi(Installato("Sub1/tool.sh"), "vecchio");
            a.Script(Patch("Esegui/tool.sh"), 0);

            new FrmAggiorna(true).Dispose();

            // The loop polls for at most 100 × 100 ms = 10 s until the script has run. The extra
            // second lets a second launch show up before the single-entry assertion.
            for (int i = 0; i < 100 && a.Registro().Length == 0; i++)
                Thread.Sleep(100);
            Thread.Sleep(1000);
            Assert.Equal(new[] { Installato("Sub1/tool.sh") }, a.Registro());
            Assert.Equal(File.ReadAllText(Patch("Esegui/tool.sh")), File.ReadAllText(Installato("Sub1/tool.sh")));
        }

        [Fact]
        public void FineAggiornamento_PulsanteSuccesso_EseguePassiInstallazioneEChiude()
        {
            // The script's second argument is the exit code it reports. The test expects primo.sh
            // to run with the arguments uno due, then secondo.sh with none.
            a.Script(Installato("primo.sh"), 0);
            a.Script(Installato("secondo.sh"), 0);
            var f = new FrmAggiorna(true);
            f.Show();
            Assert.False(f.Controls["button1"].Visible);
            Assert.True(f.Controls["button2"].Visible);
            Assert.Equal("AGGIORNAMENTO EFFETTUATO CON SUCCESSO. Riavviare il prodotto.", f.Controls["button2"].Text);
            Assert.Equal("aggiornamento effettuato con successo. eseguire le azioni indicate", f.Controls["LblProcesso"].Text);

            ((Button)f.Controls["button2"]).PerformClick();

            Assert.Equal(new[] { Installato("primo.sh") + " uno due", Installato("secondo.sh") }, a.Registro());
            Assert.Contains("Terminato correttamente -> " + Installato("secondo.sh"), a.Log());
            Assert.True(f.IsDisposed);
        }

        [Fact]
        public void PassiInstallazione_ErroreOMancanteRegistrati_IlSuccessivoEsegue()
        {
            a.Script(Installato("fallisce.sh"), 3);
            a.Script(Installato("primo.sh"), 0);

            using (var f = new FrmAggiorna(false))
                f.EseguiFileInstallazione(a.Installazione, "fallisce.sh;manca.sh; ;primo.sh ok");

            Assert.Equal(new[] { Installato("fallisce.sh"), Installato("primo.sh") + " ok" }, a.Registro());
            string log = a.Log();
            Assert.Contains("Terminato con ERRORE -> " + Installato("fallisce.sh") + " ExitCode=3", log);
            Assert.Contains("ECCEZIONE -> manca.sh errore -> ", log);
        }

        [Fact]
        public void AvvioConEsegui_AggiornaSenzaClic()
        {
            a.Scrivi(Installato("lib.dll"), "vecchio");
            a.Scrivi(Patch("Aggiorna/lib.dll"), "nuovo");

            // Runs the built executable under mono with /esegui, so no click is needed. It polls
            // for at most 300 × 100 ms = 30 s for the new content, then kills the process, since
            // the form stays open.
            using (Process p = Process.Start(new ProcessStartInfo("mono", Patch("AggiornamentiFix.exe") + " /esegui") { UseShellExecute = false }))
            {
                for (int i = 0; i < 300 && File.ReadAllText(Installato("lib.dll")) != "nuovo"; i++)
                    Thread.Sleep(100);
                p.Kill();
            }
            Assert.Equal("nuovo", File.ReadAllText(Installato("lib.dll")));
        }
    }
}
