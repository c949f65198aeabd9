/*
 * A Windows Forms updater that patches an installed product from folders placed beside its own
 * executable. Settings come from Impostazioni.xml in that same folder, and the product's install
 * folder is found through the Windows Installer registry keys or a configured default.
 * Esegui_aggiornamento runs the whole update in a fixed order. First it overwrites same-named
 * files already installed, then it adds new files (flat into the root or into matching
 * subfolders), and then it overwrites and starts the files from the "run" folder. After that step,
 * button2 launches any configured installers, waits for each to exit, and closes the form; every
 * outcome is appended to a log file.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace AggiornamentiRegistriTelematici
{
    public class FrmAggiorna : Form
    {
        /// <summary>
        /// Each field is filled once, when the type initializes, and each call rereads the whole
        /// config file; a missing tag or a read error leaves the value as an empty string.
        /// </summary>
        public static string NomeExe = leggiConfig("NomeExe");
        public static string Descrizione_Prodotto = leggiConfig("Descrizione_Prodotto");
        public static string Cartella_Aggiorna = leggiConfig("Cartella_Aggiorna");
        public static string Cartella_Aggiungi = leggiConfig("Cartella_Aggiungi");
        public static string Cartella_Esegui = leggiConfig("Cartella_Esegui");
        public static string SottoCartelle_Aggiungi = leggiConfig("SottoCartelle_Aggiungi");
        public static string Descrizione_Aggiornamento = leggiConfig("Descrizione_Aggiornamento");
        public static string CartellaDefaultInstallazione = leggiConfig("CartellaDefaultInstallazione");
        public static string DefaultInstallazioneNET = leggiConfig("DefaultInstallazioneNET");
        /// <summary>
        /// Declared after NomeExe and CartellaDefaultInstallazione because static initializers run
        /// in textual order and this lookup reads both; moving it above them would pass null or
        /// empty values.
        /// </summary>
        public static string CartellaInstallazioneProdotto = getCartellaInstallazioneProdotto(NomeExe);
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label LblProcesso;
        private System.Windows.Forms.Button button2;
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// When esegui is true the whole update runs inside the constructor, so it completes before
        /// the caller can show the form; the user then sees only the final state.
        /// </summary>
        public FrmAggiorna(bool esegui)
        {
            InitializeComponent();
            progressBar1.Visible = false;
            LblProcesso.Text = "";
            button2.Visible = false;
            this.Text = Descrizione_Prodotto;
            if (esegui)
                Esegui_aggiornamento();
        }
        private void button1_Click(object sender, EventArgs e)
        {
            Esegui_aggiornamento();
        }
        public static string getPathFileConfig()
        {
            return getPathPrg() + "\\Impostazioni.xml";
        }
        public static string getPathPrg()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
        /// <summary>
        /// Plain text search rather than XML parsing: it takes the text between the first
        /// "&lt;key&gt;" and the next "&lt;/key&gt;". Example: key "A" in "&lt;A&gt;x&lt;/A&gt;"
        /// gives pos 0, start 0+1+2=3, posFin 4, length 4-0-1-2=1, so "x".
        /// </summary>
        public static string leggiConfig(string key)
        {
            string ris = "";
            StreamReader objReader = null;
            try
            {
                objReader = new StreamReader(getPathFileConfig());
                string sLine = objReader.ReadToEnd();
                int pos = sLine.IndexOf("<" + key + ">");
                if (pos > -1)
                {
                    int posFin = sLine.IndexOf("</" + key + ">", pos + 1);
                    if (posFin > -1)
                        ris = sLine.Substring(pos + key.Length + 2, posFin - pos - key.Length - 2);
                }
                objReader.Close();
            }
            catch (Exception)
            {
                if (objReader != null)
                    objReader.Close();
                LogContenuti("ERRORE leggiConfig: Key = " + key);
            }
            return ris;
        }
        public static void LogContenuti(string messaggio)
        {
            Log(messaggio);
        }
        /// <summary>
        /// Appends to Log_AggiornaFix.txt beside the executable; each entry is preceded by two
        /// space-filled lines and stamped with the local time.
        /// </summary>
        public static void Log(string messaggio)
        {
            using (StreamWriter writer = new StreamWriter(getPathPrg() + "\\Log_AggiornaFix.txt", true))
            {
                writer.WriteLine("                                                            ");
                writer.WriteLine("                                                            ");
                writer.WriteLine(System.DateTime.Now.ToLocalTime() + " > " + messaggio);
            }
        }
        /// <summary>
        /// Runs on the UI thread with no message pumping, so each this.Update() call is what
        /// repaints the label before the next slow step begins.
        /// </summary>
        private void Esegui_aggiornamento()
        {
            progressBar1.Visible = true;
            LblProcesso.Visible = true;

            LblProcesso.Text = "inizializzazione componenti " + (Descrizione_Prodotto.ToLower());
            this.Update();
            progressBar1.Show();
            progressBar1.Value = 10;
            progressBar1.Value = 20;
            //aggiorna tutti
            aggiorna(Cartella_Aggiorna, false);
            LblProcesso.Text = "aggiornamento componenti " + (Descrizione_Prodotto.ToLower());
            this.Update();

            progressBar1.Value = 30;
            progressBar1.Value = 40;

            LblProcesso.Text = "aggiunta componenti " + (Descrizione_Prodotto.ToLower());
            this.Update();
            //aggiunge i file che non esistono
            
            string[] lista = SottoCartelle_Aggiungi.Split(';');
            // String.Split always returns at least one element; empty entries from a missing
            // setting, a trailing ';' or ";;" are skipped by the check below.
            if (lista.Length > 0)
            {
                foreach (string s in lista)
                {
                    if (s != "")
                        aggiungi(s, false);
                }
            }
            // Runs after the listed subfolders, so for the same target path a file from
            // Cartella_Aggiungi overwrites one copied from a subfolder.
            aggiungi(Cartella_Aggiungi, false);
            
            progressBar1.Value = 50;
            LblProcesso.Text = "esecuzione nuovi componenti " + (Descrizione_Prodotto.ToLower());
            this.Update();
            //aggiorna e esegui
            aggiorna(Cartella_Esegui, true);
            progressBar1.Value = 100;
            LblProcesso.ForeColor = System.Drawing.Color.Green;
            LblProcesso.Text = "aggiornamento effettuato con successo. eseguire le azioni indicate";
            this.button2.ForeColor = System.Drawing.Color.Green;
            button2.Text = "AGGIORNAMENTO EFFETTUATO CON SUCCESSO." + Descrizione_Aggiornamento;
            button1.Visible = false;
            button2.Visible = true;
        }
        /// <summary>
        /// Replaces only files that already exist in the install tree and never creates new ones.
        /// The root is searched top-level only, and each immediate subdirectory is searched
        /// recursively, so the whole tree is covered without repeating the root. Example: Fix\a.dll
        /// overwrites C:\Prog\a.dll and C:\Prog\Bin\x\a.dll.
        /// </summary>
        private void aggiorna(string sottocartella, bool esegui)
        {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dirpath = dir + "\\" + sottocartella;
            DirectoryInfo cartellaFix = new DirectoryInfo(dirpath);
            if (!cartellaFix.Exists)
                return;
            
            //copia tutti i file nelle sottocartelle
            foreach (FileInfo fi in cartellaFix.GetFiles("*.*"))
            {
                try
                {
                    // The directory list is rebuilt for every source file, so it reflects folders
                    // created during the run.
                    var listCartella = new List<string>(Directory.EnumerateDirectories(CartellaInstallazioneProdotto));
                    listCartella.Add(CartellaInstallazioneProdotto);

                    //COPIO SU SOTTOCARTELLE ESISTENTI
                    foreach (string cartsorg in listCartella)
                    {
                        try
                        {
                            string[] files = System.IO.Directory.GetFiles(cartsorg, fi.Name, cartsorg == CartellaInstallazioneProdotto ? System.IO.SearchOption.TopDirectoryOnly : System.IO.SearchOption.AllDirectories);
                            foreach (string s in files)
                            {
                                // Skips the source file itself in case the fix folder sits inside
                                // the install tree.
                                if (!s.Equals(fi.FullName))
                                {
                                    File.Copy(fi.FullName, s, true);
                                    Log("aggiornato file->" + fi.FullName + " su " + s);
                                    if (esegui)
                                    {
                                        // Starts each copied file, so a file found in several
                                        // places is started once per copy.
                                        Process.Start(s);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log("NON AGGIORNATO file->" + fi.FullName + " ERRORE " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("NON AGGIORNATO file->" + fi.FullName + " ERRORE " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Installer\Assemblies subkey names are file paths with '|' in place of '\'; the parent of
        /// the matching path is taken. Matching is a substring test, and when several keys match,
        /// the last one enumerated wins.
        /// </summary>
        public static string getCartellaInstallazioneProdotto(string NomeEseguibileInstallato)
        {
            string ris = "C:\\";
            string dirsepared = "";
            string NomeFile;
            using (var Key = Registry.ClassesRoot.OpenSubKey("Installer\\Assemblies"))
            {
                foreach (var subkeyname in Key?.GetSubKeyNames() ?? new string[0])
                {
                    if (subkeyname.Contains(NomeEseguibileInstallato))
                    {
                        dirsepared = subkeyname.Replace("|", "\\");
                        DirectoryInfo percorsoExe = new DirectoryInfo(dirsepared);
                        ris = percorsoExe.Parent.FullName;
                    }
                }
            }
            // The registry result, or the "C:\" fallback, is used only if the executable actually
            // exists there; otherwise the configured default folder is returned.
            NomeFile = Path.Combine(ris, NomeEseguibileInstallato);
            if (!System.IO.File.Exists(NomeFile))
            {
                ris = CartellaDefaultInstallazione;
            }
            return ris;
        }
        private void aggiungi(string sottocartella, bool esegui)
        {
            // The exact, case-sensitive name "Aggiungi" copies flat into the install root; every
            // other name is treated as a tree of named subfolders.
            if (sottocartella.Equals("Aggiungi"))
                CartellaPrincipale(sottocartella);
            else
                SottoCartelle(sottocartella);
        }
        private void SottoCartelle(string sottocartella)
        {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string dirpath = dir + "\\" + sottocartella;
            DirectoryInfo cartellaFix = new DirectoryInfo(dirpath);


            try
            {
                // The result is ignored; the call throws DirectoryNotFoundException, an
                // IOException, when the folder is missing, which silently skips it.
                Directory.GetDirectories(dirpath);
                CopiaFileDellaCartella(cartellaFix, CartellaInstallazioneProdotto);
            }
            catch (System.IO.IOException)
            {
            }
        }
        private void CartellaPrincipale(string sottocartella)
        {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            
            dir = dir + "\\" + sottocartella;
            DirectoryInfo cartellaFix = new DirectoryInfo(dir);
            if (!cartellaFix.Exists)
                return;
            CopiaTuttiFileDaCartellaPrincipaleFix(cartellaFix, CartellaInstallazioneProdotto);
        }
        /// <summary>
        /// Files are placed by the name of their source folder, not by full path. If no immediate
        /// subfolder of the install root (or the root itself) has that name, root\name is created,
        /// and the file is copied to every folder with that name. Example: Fix\Report\a.dll goes to
        /// C:\Prog\Report\a.dll, creating Report if needed.
        /// </summary>
        private void CopiaFileDellaCartella(DirectoryInfo cartellaFix, string CartellaInstallazioneProdotto)
        {
            foreach (FileInfo fi in cartellaFix.GetFiles("*.*"))
            {
                try
                {
                    var listCartella = new List<string>(Directory.EnumerateDirectories(CartellaInstallazioneProdotto));
                    listCartella.Add(CartellaInstallazioneProdotto);
                    Boolean trovato = false;
                    string CartellaCercata="";
                    foreach (string cartdest in listCartella)
                    {
                        CartellaCercata = fi.Directory.Name;
                        DirectoryInfo di = new DirectoryInfo(cartdest);
                        string cartella = di.Name;
                        if (CartellaCercata == cartella)
                        {
                            trovato = true;
                        }
                    }
                    if (!trovato)      //se la cartella non è stata trovata la crea
                    {
                        string CartellaDaCreare = CartellaInstallazioneProdotto + "\\" + CartellaCercata;
                        if (!Directory.Exists(CartellaDaCreare))
                        {
                            Directory.CreateDirectory(CartellaDaCreare);
                        }
                    }
                    // Re-enumerated so a folder created just above is included as a copy target.
                    listCartella = new List<string>(Directory.EnumerateDirectories(CartellaInstallazioneProdotto));
                    listCartella.Add(CartellaInstallazioneProdotto);
                    //COPIO SU SOTTOCARTELLE ESISTENTI
                    foreach (string cartdest in listCartella)
                    {
                        CartellaCercata = fi.Directory.Name;
                        DirectoryInfo di = new DirectoryInfo(cartdest);
                        string cartella = di.Name;
                        if (CartellaCercata == cartella)
                        {
                            string percorsoDest = cartdest + "\\" + fi.Name;
                            File.Copy(fi.FullName, percorsoDest, true);
                            Log("aggiunto e aggiornato file->" + fi.FullName + " su " + percorsoDest);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("ERREORE AGGIUNGI E AGGIORNA->" + ex.Message);
                }
            }
        }
        /// <summary>
        /// Copies only top-level files, overwriting any with the same name; one failing file is
        /// logged and the rest still copy.
        /// </summary>
        private void CopiaTuttiFileDaCartellaPrincipaleFix(DirectoryInfo cartellaFix, string CartellaInstallazioneProdotto)
        {
            foreach (FileInfo fi in cartellaFix.GetFiles("*.*"))
            {
                try
                {
                    string percorsoDest = CartellaInstallazioneProdotto + "\\" + fi.Name;
                    File.Copy(fi.FullName, percorsoDest, true);
                    Log("aggiunto e aggiornato file->" + fi.FullName + " su " + percorsoDest);
                }
                catch (Exception ex)
                {
                    Log("ERREORE AGGIUNGI E AGGIORNA->" + ex.Message);
                }
            }
        }
        /// <summary>
        /// button2 is shown only after an update completes; its text carries the configured
        /// instructions, and clicking it runs the installers before closing.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            EseguiFileInstallazione(CartellaInstallazioneProdotto, DefaultInstallazioneNET);
            Close();
        }
        /// <summary>
        /// The setting is a ';'-separated list of "program arguments" entries, resolved against the
        /// install folder and run one at a time. Example: "setup.exe /q /norestart" runs setup.exe
        /// with "/q /norestart", and the next entry starts only after it exits.
        /// </summary>
        public void EseguiFileInstallazione(string cartellaInstallazioneProdotto, string defaultInstallazioneNET)
        {
            if (string.IsNullOrWhiteSpace(defaultInstallazioneNET))
                return;
            string[] files = defaultInstallazioneNET.Split(';');
            foreach (var file in files)
            {
                if (string.IsNullOrWhiteSpace(file))
                {
                    continue;
                }
                try
                {
                    // Splits on the first space only, so a program path containing spaces would be
                    // cut at that space.
                    string[] fileParti = file.Trim().Split(new[] { ' ' }, 2);
                    string exePath = Path.Combine(cartellaInstallazioneProdotto, fileParti[0].Trim());
                    string argomenti = fileParti.Length > 1 ? fileParti[1].Trim() : "";

                    var startInfo = new ProcessStartInfo
                    {
                        FileName = exePath,
                        Arguments = argomenti,
                        UseShellExecute = true   // <- forza l’app a comportarsi da avvio manuale
                    };
                    Log("Avvio -> " + exePath + " " + argomenti);
                    // With shell execute, Process.Start can return null when no new process is
                    // started; that case is logged rather than waited on.
                    using (Process process = Process.Start(startInfo))
                    {
                        if (process != null)
                        {
                            process.WaitForExit();
                            int exitCode = process.ExitCode;

                            if (exitCode == 0)
                                Log("Terminato correttamente -> " + exePath);
                            else
                                Log("Terminato con ERRORE -> " + exePath + " ExitCode=" + exitCode);
                        }
                        else
                        {
                            Log("ERRORE: Processo non avviato -> " + exePath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("ECCEZIONE -> " + file + " errore -> " + ex.Message);
                }
            }
        }
        #region codice generato

        /// <summary>
        /// Releases designer components; components stays null unless the designer adds non-control
        /// components.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Designer layout: button1 starts the update, button2 is the larger results button, and
        /// the picture and icon are loaded from the form's resources.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmAggiorna));
            this.button1 = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.LblProcesso = new System.Windows.Forms.Label();
            this.button2 = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button1.Location = new System.Drawing.Point(507, 41);
            this.button1.Margin = new System.Windows.Forms.Padding(4);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(179, 46);
            this.button1.TabIndex = 0;
            this.button1.Text = "Aggiorna";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(28, 363);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(641, 47);
            this.progressBar1.TabIndex = 1;
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.pictureBox1.Cursor = System.Windows.Forms.Cursors.Default;
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.InitialImage = ((System.Drawing.Image)(resources.GetObject("pictureBox1.InitialImage")));
            this.pictureBox1.Location = new System.Drawing.Point(28, 29);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(450, 308);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 3;
            this.pictureBox1.TabStop = false;
            // 
            // LblProcesso
            // 
            this.LblProcesso.AutoSize = true;
            this.LblProcesso.Font = new System.Drawing.Font("Arial Narrow", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LblProcesso.ForeColor = System.Drawing.Color.Green;
            this.LblProcesso.Location = new System.Drawing.Point(24, 340);
            this.LblProcesso.Name = "LblProcesso";
            this.LblProcesso.Size = new System.Drawing.Size(76, 22);
            this.LblProcesso.TabIndex = 4;
            this.LblProcesso.Text = "Processo";
            // 
            // button2
            // 
            this.button2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button2.Location = new System.Drawing.Point(507, 152);
            this.button2.Margin = new System.Windows.Forms.Padding(4);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(179, 185);
            this.button2.TabIndex = 5;
            this.button2.Text = "Chiudi";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // FrmAggiorna
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(699, 422);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.LblProcesso);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.button1);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "FrmAggiorna";
            this.Text = "Aggiornamenti software";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
