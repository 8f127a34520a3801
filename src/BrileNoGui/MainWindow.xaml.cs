/*
 * Drives a window that hashes every file in one chosen folder and then builds a protocol from the
 * rows marked Include, signs it with a picked certificate and requests a time stamp for that
 * signature. A folder comes from the startup parameter, the folder dialog, a drop or the typed
 * path; each route sets selectedCache and then calls StartHashingWorker, which refills files from
 * the worker's progress reports. sign_Click runs its steps in order and stops at the first failed
 * one. The TSA settings in config are loaded once and replaced only through the settings dialog.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1;
using KPDFCore;
using System.Text;
using System.Linq;
using System.Windows.Input;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using DranoVio;
using DirSign.Signing;
using Org.BouncyCastle.Utilities.Encoders;
using PdfSigner = KPDFCore.Signer;

namespace BrileNoGui
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// TSA settings read by sign_Click for the URL, name, password and time-stamp request;
        /// replaced only by settings_Click after an edit is saved.
        /// </summary>
        PdfSigner.TsaParameters config;
        public MainWindow()
        {
            InitializeComponent();
            datePicker.SelectedDate = DateTime.Now;
            lvFiles.ItemsSource = files;
            // Loaded before any folder is hashed so sign_Click always finds it set; when
            // WasRedirected is true the settings button is disabled, so these values cannot be
            // edited from this window.
            config = PdfSigner.loadEncryptedTsaSettings();
            if (config.WasRedirected)
            {
                settings.IsEnabled = false;
            }
            var app = Application.Current as App;
            // A startup parameter naming an existing folder starts hashing at once; otherwise the
            // window waits for the user to pick one.
            if (!string.IsNullOrWhiteSpace(app.Param) && Directory.Exists(app.Param))
            {
                // selectedCache is set before the text box so selectedDir_TextChanged finds both
                // equal and leaves signing enabled.
                selectedCache = app.Param;
                selectedDir.Text = selectedCache;
                StartHashingWorker();
            }
        }

        /// <summary>
        /// Rows shown in lvFiles; filled only by worker progress reports and read by sign_Click
        /// through each row's Include flag.
        /// </summary>
        ObservableCollection<FileItem> files = new ObservableCollection<FileItem>();

        /// <summary>
        /// The folder that was last hashed; it starts empty, not null, because
        /// selectedDir_TextChanged lowercases it and can run whenever the text box changes.
        /// </summary>
        string selectedCache = "";
        Random rnd = new Random(DateTime.Now.Millisecond);

        /// <summary>
        /// The worker reports two kinds of state: strings go to the log and FileItem rows go to
        /// the list. Any other type is ignored.
        /// </summary>
        private void progressChanged (object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState.GetType() == typeof(string))
            {
                AppendLog(e.UserState as string);
            } else if (e.UserState.GetType() == typeof(FileItem))
            {
                files.Add(e.UserState as FileItem);
            }
        }
        private void selectDir_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.FolderBrowserDialog dd = new System.Windows.Forms.FolderBrowserDialog())
            {
                // Preselects the last hashed folder in the dialog.
                if (selectedCache != null)
                    dd.SelectedPath = selectedCache;
                // The owner handle parents the WinForms dialog to this WPF window.
                var result = dd.ShowDialog(this.GetIWin32Window());
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    selectedCache = dd.SelectedPath;
                    selectedDir.Text = selectedCache;
                    StartHashingWorker();
                }
                else
                {
                    // Cancelling keeps the previous folder and file list as they were.
                    AppendLog("\nVýběr adresáře zrušen ... \n");
                    return;
                }
            }
           
        }

        private void SetActiveControlsEnabled(bool enabled)
        {
            // Turning AllowDrop off also makes the window ignore folder drops while hashing runs.
            selectDir.IsEnabled = evidenceNumber.IsEnabled = sign.IsEnabled = datePicker.IsEnabled = selectedDir.IsEnabled = refresh.IsEnabled = AllowDrop = enabled;
        }
        private void StartHashingWorker()
        {
            // The list is emptied first because rows are only ever added by progress reports,
            // never replaced.
            files.Clear();
            SetActiveControlsEnabled(false);
            var worker = Tools.mkHashWorker(selectedDir.Text);
            worker.ProgressChanged += new ProgressChangedEventHandler(progressChanged);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((object sender, RunWorkerCompletedEventArgs ea) =>
            {
                // Controls come back when the worker finishes whether or not hashing succeeded,
                // since this handler does not inspect the result.
                SetActiveControlsEnabled(true);
            });
            worker.RunWorkerAsync();
        }

        public void AppendLog(string text)
        {
            logBox.AppendText(text);
            logBox.ScrollToEnd();
        }

        public delegate void NoArgs();
        /// <summary>
        /// Logs msg before running thunk, so the step name appears even when the step fails.
        /// </summary>
        public bool CatchError(string msg, Action thunk)
        {
            AppendLog(msg);
            return CatchError(thunk);
        }

        /// <summary>
        /// Returns true when thunk threw, after logging the exception message; callers treat true
        /// as abort. Exceptions are not rethrown, so a failing step cannot leave sign_Click with
        /// its controls disabled.
        /// </summary>
        public bool CatchError(Action thunk)
        {
            try
            {
                thunk();
            } catch (Exception exc)
            {
                logBox.AppendText("Došlo k chybě: " + exc.Message + "\n");
                return true;
            }
            return false;
        }
        private void sign_Click (object sender, RoutedEventArgs e)
        {
            // Each signing run starts with a cleared log.
            logBox.Text = "";
            if (string.IsNullOrWhiteSpace(evidenceNumber.Text))
            {
                AppendLog("Vyplňte číslo z evidence výsledků ...\n");
                return;
            }
            try
            {
                // Only checks that the URL parses; the result is discarded and the request itself
                // uses config.
                var url = new Uri(config.Url);
            } catch
            {
                AppendLog(string.Format("Nevyplněná / nepoužitelá URL TSA: '{0}'", config.Url));
                return;
            }
            // Missing credentials only produce a warning; signing continues.
            if (string.IsNullOrWhiteSpace(config.Name) || string.IsNullOrWhiteSpace(config.Password))
            {
                AppendLog("Jméno a/nebo heslo prázdné, orazítkování pravděpodobně neprojde ...");
            }
            var cert = DranoVio.Signer.pickCert();
            
            if (cert == null)
            {
                AppendLog("Žádný certifikát, nepodepisujeme ...\n");
                return;
            }

            // From here every exit path re-enables the controls.
            SetActiveControlsEnabled(false);
            string proto = null;

            if (CatchError("Vytváří se protokol\n",
                delegate () {
                    // The protocol carries the certificate's simple name, the evidence number and
                    // the chosen date; a cleared date picker makes SelectedDate.Value throw, which
                    // CatchError logs and turns into an abort. proto holds the path the following
                    // steps build on.
                    proto = Tools.mkProtocol (files.Where(f => f.Include).ToArray(), selectedDir.Text, cert.GetNameInfo(X509NameType.SimpleName, false), evidenceNumber.Text, datePicker.SelectedDate.Value);
                }))
            {
                SetActiveControlsEnabled(true);
                return;
            }
            if (CatchError("Vytváří se podpis\n",
                delegate () {
                    // The time-stamp step reads proto + ".p7s", so signing has to produce that
                    // file.
                    DranoVio.Signer.signFile(proto, cert);
                }))
            {
                SetActiveControlsEnabled(true);
                return;
            }

            CatchError("Žádáme o razítko\n",
                delegate ()
                {
                    var nonceBytes = new byte[8];
                    using (var rng = RandomNumberGenerator.Create())
                    {
                        rng.GetBytes(nonceBytes);
                    }
                    // Masking with long.MaxValue clears the sign bit so the nonce is never
                    // negative; for example eight 0xFF bytes give -1, which becomes
                    // 9223372036854775807.
                    long nonce = BitConverter.ToInt64(nonceBytes, 0) & long.MaxValue;

                    var tsr = DranoVio.Signer.getTimestamp(File.ReadAllBytes(proto + ".p7s"), nonce, config);
                    string tsrpath = proto + ".p7s.tsr";
                    // The response is written next to the signature before it is checked, so a
                    // failed check still leaves the file on disk.
                    File.WriteAllBytes(tsrpath, tsr);

                    AppendLog("Razítko zapsané, kontrola platnosti:\n");

                    // A failed check is logged here and does not reach the outer CatchError.
                    try
                    {
                        var token = Verifier.getTimestampToken(tsr);
                        var ts_cert = Verifier.getTSACert(token);
                        // Warns when the TSA certificate expires less than five years after the
                        // stamp time; for example a certificate ending three years after GenTime
                        // triggers it.
                        if (token.TimeStampInfo.GenTime.AddYears(5) > ts_cert.NotAfter)
                        {
                            AppendLog("\nVarování: Razítko nemá platnost min. 5 let !\n");
                        }
                        AppendLog("\nHotovo ;-)\n");
                    }
                    catch (Exception ex)
                    {
                        AppendLog("\nDošlo k chybě: " + ex.Message + "\n");
                    }


                });
            // The time-stamp step's result is ignored, so controls return in every case.
            SetActiveControlsEnabled(true);
        }

        private void copyLogToClip_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(logBox.Text);
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy | DragDropEffects.Move;
            else
                e.Effects = DragDropEffects.None;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
                // Anything other than exactly one existing directory is rejected with a message
                // box.
                if (dropped.Length > 1 || !Directory.Exists(dropped[0]))
                {
                    MessageBox.Show("Přetáhněte na okno aplikace přesne jeden adresář.","Tohle nepůjde ...", MessageBoxButton.OK,MessageBoxImage.Asterisk);
                } else
                {
                    // Remembered as the hashed folder, as when picked in the dialog.
                    selectedCache = dropped[0];
                    selectedDir.Text = selectedCache;
                    StartHashingWorker();
                }
            }
        }

        private void exit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void settings_Click(object sender, RoutedEventArgs e)
        {
            var d = new TSASettings();
            // A null result leaves both the stored settings and config unchanged; otherwise the
            // new settings are saved before being used.
            PdfSigner.TsaParameters newConfig = d.EditSettings(config);
            if (newConfig != null)
            {
                PdfSigner.saveEncryptedTSASettings (newConfig);
                config = newConfig;
            }
        }

        private void selectedDir_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Signing is allowed only while the typed path matches the hashed folder ignoring
            // case, so "C:\Data" matches "c:\data", but any other edit disables signing until the
            // folder is hashed again.
            sign.IsEnabled = selectedDir.Text.ToLowerInvariant() == selectedCache.ToLowerInvariant();
        }

        private void refresh_Click(object sender, RoutedEventArgs e)
        {
            if (Directory.Exists(selectedDir.Text))
            {
                // A typed path becomes the hashed folder only if it exists.
                selectedCache = selectedDir.Text;
                StartHashingWorker();
            } else
            {
                AppendLog("Špatná cesta, vyberte adresář / vyplňte cestku k existujícímu adresáři ...\n");
            }
        }

        private void selectedDir_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // refresh_Click ignores its arguments, so nulls are passed.
                refresh_Click(null, null);
            }
        }
    }
}
