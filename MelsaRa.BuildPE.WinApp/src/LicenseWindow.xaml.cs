/*
 * Shows a window where the user enters user, company and serial for each package that needs a
 * license, and reports through CanContinue whether the build may go on. When no list is passed in,
 * a background worker polls App.InitPercent until initialization reaches 100, then PreparePackages
 * builds the list on the UI thread. ShowPackages turns each entry into a tab holding a
 * LicenseControl, whose callback runs UpdateButtons so Apply is enabled only when every enabled
 * tab has a license. Apply checks each enabled tab's licenses through PEHelper.CheckLicense,
 * stores them back into the package, writes the config and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

using MelsaRa.BuildPE.Core;
using MelsaRa.Shared.Lib.UI.Dialogs;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.WinRE;
using MelsaRa.BuildPE.WinApp.UI.Controls;
using System.ComponentModel;


namespace MelsaRa.BuildPE.WinApp
{
    public partial class LicenseWindow : Window
    {
        /// <summary>
        /// Set true when no package needs a license or after Apply succeeds; Cancel leaves it
        /// false.
        /// </summary>
        public bool CanContinue = false;
        /// <summary>
        /// Null means the list is built in Window_Loaded once initialization has finished.
        /// </summary>
        private readonly List<LicensePackage> preparedPackages;
        private BackgroundWorker initWorker = new BackgroundWorker();

        public LicenseWindow(List<LicensePackage> packages = null)
        {
            this.preparedPackages = packages;

            InitializeComponent();

            WindowEx.CenterWindow(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LicenseTabs.Items.Clear();

            // A list passed in is shown at once; otherwise the worker waits for initialization
            // first.
            if (preparedPackages != null)
            {
                ShowPackages(preparedPackages);
            }
            else
            {
                initWorker.DoWork += InitWorker_DoWork;
                initWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Runs on a worker thread and touches controls only through Dispatcher.Invoke; the loop
        /// ends only when InitPercent equals exactly 100, and the shown percentage is refreshed
        /// every 500 ms.
        /// </summary>
        private void InitWorker_DoWork(object? sender, DoWorkEventArgs e)
        {
            while (App.InitPercent != 100)
            {
                Thread.Sleep(500);
                this.Dispatcher.Invoke(() =>
                {
                    return InitProgress.Text = App.InitPercent.ToString() + "%";
                });
            }
            // PreparePackages runs on the UI thread because it can show message boxes.
            this.Dispatcher.Invoke(() =>
            {
                ShowPackages(PreparePackages());
            });
        }

        /// <summary>
        /// Chooses the main product as the first MainProduct package, else the first needing a
        /// license; with neither, an empty list is returned and the window closes with CanContinue
        /// true. Besides building the list, it sets Ignore and UseOptional on the packages.
        /// </summary>
        public static List<LicensePackage> PreparePackages()
        {
            List<LicensePackage> preparedPackages = new List<LicensePackage>();

            var mainOOProducts = PEHelper.OOPCKGS.Where(q => q.MainProduct == true);
            if (mainOOProducts.Count() == 0)
            {
                // Wenn nicht gefunden die Normale für WinPE nehmen !
                mainOOProducts = PEHelper.OOPCKGS.Where(q => q.NeedLicence == true);
            }
            if (mainOOProducts.Count() == 0) { return preparedPackages; }

            var mainOOProduct = mainOOProducts.First();

            foreach (var package in PEHelper.OOPCKGS)
            {
                // An ignored package gets neither registry questions nor a tab.
                if (package.Name.Equals("ALRITRA Syspectr") == true && !Properties.Settings.Default.IntegrateSyspectr)
                {
                    package.Ignore = true;
                    continue;
                }

                //check: Optional registry questions 
                if (package.Registry != null && package.Registry.Length > 0)
                {
                    foreach (var registry in package.Registry)
                    {
                        if (registry.RegistryValue != null)
                        {
                            var questions = registry.RegistryValue.Where(q => !String.IsNullOrWhiteSpace(q.OptionalTitle));
                            foreach (var question in questions)
                            {
                                // Each optional registry value is asked once per call; answering
                                // No leaves UseOptional as it was.
                                var result = MessageBoxEx.Show(question.OptionalDescription, question.OptionalTitle, MessageBoxButton.YesNo, MessageBoxImage.Question, false);
                                if (result == MessageBoxResult.Yes)
                                {
                                    question.UseOptional = true;
                                }
                            }
                        }
                    }
                }


                // A package is listed when it needs a license and either has no valid one or
                // expert mode is on and it is the main product; names containing "PXE" are never
                // listed.
                if (package.NeedLicence == true)
                {
                    // Nur in Expert Mode laden
                    bool expert = Properties.Settings.Default.ExpertMode == true && package.MainProduct;
                    if (package.LicenseValid == false || expert)
                    {
                        if (!package.Name.Contains("PXE"))
                        {
                            // The main product is never optional: a main product with Optional
                            // true still gets Optional false, while another optional package keeps
                            // true.
                            preparedPackages.Add(new LicensePackage(package, package.Optional && !(package.Name.Equals(mainOOProduct.Name))));
                        }
                    }
                }
            }

            return preparedPackages;
        }


        private void ShowPackages(List<LicensePackage> packages)
        {
            // Closing here, during Loaded, means the user never sees an empty window.
            if (packages.Count == 0)
            {
                CanContinue = true;
                this.Close();
                return;
            }

            InitProgressText.Visibility = Visibility.Hidden;
            InitProgress.Visibility = Visibility.Hidden;

            foreach (var licensePackage in packages)
            {
                var package = licensePackage.Package;

                // The callback lets the control re-evaluate the Apply button whenever its input
                // changes.
                LicenseControl licenseControl = new LicenseControl(licensePackage.Optional) { UpdateButtonsCallback = UpdateButtons };
                // Tag keeps the product so the validation properties can cast it back.
                TabItem tab = new TabItem
                {
                    Header = package.Name,
                    Content = licenseControl,
                    IsSelected = false,
                    Tag = package,
                    Style = (Style)FindResource("DefaultTabItemStyle")
                };

                // Prefills from the first license with a non-blank serial.
                if (package.Licenses != null && package.Licenses.Count > 0)
                {
                    var trylic = package.Licenses.Where(q => !String.IsNullOrWhiteSpace(q.SerialNo));
                    if (trylic.Count() > 0)
                    {
                        OOLicense lic = trylic.First();
                        licenseControl.User.Text = lic.User;
                        licenseControl.Company.Text = lic.Company;
                        licenseControl.Serial.Text = lic.SerialNo;
                    }
                }

                LicenseTabs.Items.Add(tab);
            }

            ((TabItem)LicenseTabs.Items[0]).IsSelected = true;
        }

        private void ApplyLicences_Click(object sender, RoutedEventArgs e)
        {
            // On failure the window stays open with the failing tab selected.
            if (AreLicensesValid)
            {
                CanContinue = true;
                // Runs only after every enabled tab's licenses have been stored into the packages.
                PEHelper.CreateRegmanCFG(Constants.EntryAssemblyLocation);
                this.Close();
            }

        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void UpdateButtons()
        {
            ApplyLicences.IsEnabled = AreAllLicensesEntered;
        }

        /// <summary>
        /// Also syncs Ignore: a tab with entering disabled marks its package ignored, an enabled
        /// one clears it. Returning false at the first enabled tab without a license leaves the
        /// Ignore flags of later tabs unchanged in that call.
        /// </summary>
        private bool AreAllLicensesEntered
        {
            get
            {
                foreach (TabItem item in LicenseTabs.Items)
                {
                    LicenseControl licenseControl = (LicenseControl)item.Content;
                    OOProductXML package = (OOProductXML)item.Tag;

                    if (licenseControl.IsLicenseEnteringEnabled == false)
                    {
                        package.Ignore = true;
                        continue;
                    }
                    package.Ignore = false;

                    if (licenseControl.IsLicenseAvailable == false)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Only enabled tabs are checked; every license of the package receives the same entered
        /// user, company and serial.
        /// </summary>
        private bool AreLicensesValid
        {
            get
            {
                foreach (TabItem item in LicenseTabs.Items)
                {
                    OOProductXML package = (OOProductXML)item.Tag;
                    LicenseControl licenseControl = (LicenseControl)item.Content;

                    if (licenseControl.IsLicenseEnteringEnabled == true)
                    {
                        List<OOLicense> oldlics = new List<OOLicense>();
                        List<OOLicense> newlics = new List<OOLicense>();

                        foreach (OOLicense l in package.Licenses)
                        {
                            OOLicense newlic = l;
                            newlic.User = licenseControl.User.Text.Replace("\u00A0", " "); //\u00A0 ist assii 160 = leerzeichen  Das kommt nicht beim tabben
                            newlic.Company = licenseControl.Company.Text.Replace("\u00A0", " ");
                            newlic.SerialNo = licenseControl.Serial.Text.Replace("\u00A0", " ").ToUpper();

                            //i If Serial not Enterprise Serial Force no Serial
                            if (newlic.SerialNo.Length > 4)
                            {
                                // Bei Enterprise Serial, 4 Zeichen ist 'X'
                                if ((newlic.SerialNo[3] != 'X') &&  package.NeedEnterpriseLicence)
                                {
                                    // Only serials longer than four characters reach here; for a
                                    // package needing an enterprise license, a serial whose fourth
                                    // character isn't 'X' is blanked before the check.
                                    newlic.SerialNo = "";
                                }
                            }


                            // CheckLicense receives the license by ref and may change it before it
                            // is stored.
                            if (PEHelper.CheckLicense(package, ref newlic))
                            {
                                licenseControl.NotValid.Visibility = Visibility.Hidden;

                                oldlics.Add(l);
                                newlics.Add(newlic);
                            }
                            else
                            {
                                // The serial for {Product title} is invalid. Please enter another serial.
                                MessageBoxEx.Show(string.Format(MelsaRa.BuildPE.WinApp.Properties.Resources.LicenseWindow_Msg_InvalidLicense, package.Name), MelsaRa.BuildPE.WinApp.Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error, false);
                                licenseControl.NotValid.Visibility = Visibility.Visible;
                                item.IsSelected = true;
                                // Packages already handled earlier in this pass keep their
                                // replaced licenses.
                                return false;
                            }
                        }

                        // Replacements happen after the loop because changing package.Licenses
                        // while the foreach enumerates it would invalidate the enumeration.
                        foreach (OOLicense l in oldlics)
                        {
                            package.Licenses.Remove(l);
                        }
                        foreach (OOLicense l in newlics)
                        {
                            package.Licenses.Add(l);
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Pairs a product with whether its tab is optional; the flag is passed to the
        /// LicenseControl.
        /// </summary>
        public readonly record struct LicensePackage(OOProductXML Package, bool Optional); 
    }
}
