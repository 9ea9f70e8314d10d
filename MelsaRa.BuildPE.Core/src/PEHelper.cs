/*
 * Holds the shared state and helpers for building a Windows PE boot image: a placeholder table
 * (Vars), package and driver lists, build steps, named functions and product packages with their
 * licenses. FillConfigVars must run first to seed Vars with build paths. FillAll then reads an XML
 * document rooted at "cycle" and expands {NAME} placeholders in it against Vars. A step marked
 * with a foreach attribute becomes one step per package, driver or product zip, by briefly binding
 * that item to a placeholder. Further helpers check product licenses through DLLs extracted from
 * product zips, write ooregman.cfg, load one offline registry hive at a time under HKLM\TempHive
 * (tracked by currentLoadedHive), copy folder trees, vet a prepared FAT32 partition and add or
 * remove ramdisk boot entries through bcdedit.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Xml;
using static MelsaRa.BuildPE.Core.PrivilegeClass;
using CfgLicense = MelsaRa.Shared.WinRE.OOLicense;

namespace MelsaRa.BuildPE.Core
{
    public static class PEHelper
    {
        /// <summary>
        /// Placeholder table: a key NAME is written as {NAME} in XML text and replaced by
        /// ReplaceVARS. Entries are added with Add, so adding a key that already exists throws
        /// ArgumentException.
        /// </summary>
        public static readonly Dictionary<string, string> Vars = [];
        /// <summary>
        /// Full paths of required packets from FillPackets; foreach="PACKAGE" steps expand over
        /// this list.
        /// </summary>
        public static readonly List<string> Pckgs = [];
        public static readonly List<BuildStep> Steps = [];
        /// <summary>
        /// Named steps from FillFunctions, keyed by the raw name attribute before placeholder
        /// expansion.
        /// </summary>
        public static readonly Dictionary<string, BuildStep> Functions = [];
        /// <summary>
        /// Product packages (parsed by ParseZipFile) used for foreach="OOPACKAGE" steps,
        /// Contents.txt and ooregman.cfg. ClearAll leaves this list untouched.
        /// </summary>
        public static readonly List<OOProductXML> OOPCKGS = [];
        /// <summary>
        /// Driver items for foreach="DRV" steps. ClearAll leaves this list untouched.
        /// </summary>
        public static readonly List<string> OODRVS = [];
        public static string OOBCBaseName = string.Empty;
        public static readonly List<CfgLicense> CfgLicenses = [];

        public static bool CustomDriverConfig { get; set; } = false;

        public static List<string> CustomDriverList { get; set; } = new List<string>();

        public static string CustomDriverMode { get; set; } = "All";

        public static List<string> AdditionalDriverList { get; set; } = new List<string>();

        /// <summary>
        /// Each CheckLicense pass appends the folder of the license DLL it extracted, with no
        /// de-duplication, so repeated checks add repeated entries.
        /// </summary>
        public static readonly List<string> ZipDirectories = [];
        /// <summary>
        /// Path of the hive file currently loaded at HKLM\TempHive, or null when none is recorded.
        /// AddRegistryKey and GetRegistryKey compare against it to decide whether to reload.
        /// </summary>
        public static string? currentLoadedHive = null;

        /// <summary>
        /// Set to true only by AddRegistryKey and UnloadTempHive. SetAdministratorsAccess and
        /// GetRegistryKey call AdjustProcessToken without setting it, so they adjust the token
        /// again on each call until one of the other two has run.
        /// </summary>
        private static bool processTokenAdjusted = false;

        /// <summary>
        /// Copy of Steps.Count taken at the end of FillSteps, after foreach expansion.
        /// </summary>
        public static int StepsCount = 0;

        private const string ExclusiveModeFolderName = "ExclusiveMode";

        /// <summary>
        /// Resets only the XML-derived state and Vars. Call it before running FillConfigVars again,
        /// since that method Adds keys that would already exist.
        /// </summary>
        public static void ClearAll()
        {
            Vars.Clear();
            Steps.Clear();
            Functions.Clear();
            Pckgs.Clear();
        }

        /// <summary>
        /// FillPackets must run before FillSteps, because foreach="PACKAGE" steps expand over Pckgs
        /// at fill time. Vars must already hold the config paths so that placeholders resolve.
        /// </summary>
        public static void FillAll(XmlDocument doc)
        {
            FillPackets(doc);
            FillSteps(doc);
            FillFunctions(doc);
        }

        /// <summary>
        /// Same check as the three-argument overload, with the edition that was found discarded.
        /// </summary>
        public static bool CheckLicense(OOProductXML prod, ref CfgLicense license)
        {
            return CheckLicense(prod, ref license, out _);
        }

        /// <summary>
        /// Seconds since the epoch start in the code, measured against the local clock rather than
        /// UTC. Convert.ToInt32 rounds TotalSeconds to the nearest whole number and throws
        /// OverflowException once the value passes Int32.MaxValue.
        /// </summary>
        private static int DateTimeToTimestamp()
        {
            var start = new DateTime(1970, 1, 1);
            var now = DateTime.Now;
            var diff = new TimeSpan(now.Ticks - start.Ticks);
            return Convert.ToInt32(diff.TotalSeconds);
        }

        public static void FillConfigVars(string startupPath, string? targetISO = null)
        {
            // The timestamp gives each run its own source folder, for example "OOBP1700000000"
            // under the program data folder.
            var timestamp = DateTimeToTimestamp().ToString(System.Globalization.CultureInfo.InvariantCulture);

            Vars.Add("PATH_PE_SOURCE", Path.Combine(LogClass.ProgramDataFolder, "OOBP" + timestamp));
            Vars.Add("PATH_TEMP", LogClass.ProgramDataFolder);
            Vars.Add("PATH_BUILD_PE", startupPath);
            Vars.Add("PATH_PE_ISO", targetISO ?? Path.Combine(LogClass.ProgramDataFolder, "OOBP.ISO"));

            Vars.Add("WIM_DIR_REL", @"media\sources");
            // These entries are built from keys added just above, so the Add order matters.
            // PATH_PE_SOURCE + "media\sources" gives WIM_DIR_ABS, and WIM_FILE then becomes
            // ...\OOBP<timestamp>\media\sources\boot.wim.
            Vars.Add("WIM_DIR_ABS", Path.Combine(Vars["PATH_PE_SOURCE"], Vars["WIM_DIR_REL"]));
            Vars.Add("WIM_FILE", Path.Combine(Vars["WIM_DIR_ABS"], "boot.wim"));

            LogClass.WriteToLog("BUILD VARS:" + Environment.NewLine);
            foreach (var kv in Vars)
            {
                LogClass.WriteToLog($"{kv.Key} => {kv.Value}");
            }
        }

        /// <summary>
        /// Thin wrapper over <see cref="MelsaRa.Shared.WinRE.WinRE.SetInternationalization"/>.
        /// A failure is logged and returned to the caller.
        /// </summary>
        public static bool SetInternationalization(string wimMountDir, string cultureCode, string timezone)
        {
            var applied = MelsaRa.Shared.WinRE.WinRE.SetInternationalization(wimMountDir, cultureCode, timezone);
            if (!applied)
            {
                LogClass.WriteToLog($"SetInternationalization failed for '{wimMountDir}' ({cultureCode}, {timezone}) - " +
                                    "the image will start with the default (US) input locale");
            }
            return applied;
        }

        /// <summary>
        /// Rebuilds Pckgs from cycle/packets/packet nodes. Only packets whose required attribute is
        /// exactly "true" (case-sensitive, so "True" is skipped) are taken. Each one becomes
        /// location\name, or just name when location is empty, after placeholder expansion.
        /// </summary>
        public static void FillPackets(XmlDocument doc)
        {
            Pckgs.Clear();
            XmlNodeList? packagesNode = doc.SelectNodes("cycle/packets/packet");
            if (packagesNode == null)
            {
                return;
            }

            foreach (XmlNode? package in packagesNode)
            {
                if (package?.Attributes != null && package.Attributes["required"] != null && package.Attributes["required"]!.Value == "true")
                {
                    // An empty location means the name already stands on its own, for example a
                    // placeholder that expands to a full path.
                    if (string.IsNullOrEmpty(package.Attributes["location"]!.Value))
                    {
                        Pckgs.Add(ReplaceVARS(package.Attributes["name"]!.Value));
                        continue;
                    }

                    // A Path.Combine failure, such as illegal path characters, is logged and only
                    // that packet is dropped.
                    try
                    {
                        Pckgs.Add(Path.Combine(ReplaceVARS(package.Attributes["location"]!.Value), ReplaceVARS(package.Attributes["name"]!.Value)));
                    }
                    catch (Exception ex)
                    {
                        LogClass.LogException(ex);
                    }
                }
            }
        }

        private static void ProcessFillPackageStep(XmlNode pNode)
        {
            ProcessFillStep(pNode, "PATH_PE_PCKG", Pckgs);
        }

        private static void ProcessFillDriverStep(XmlNode pNode)
        {
            ProcessFillStep(pNode, "PATH_DRV", OODRVS);
        }

        /// <summary>
        /// Items are product zip paths; a product with a null ZipPath is skipped in
        /// ProcessFillStep.
        /// </summary>
        private static void ProcessFillOOPackage(XmlNode pNode)
        {
            ProcessFillStep(pNode, "PATH_OO_PCKG", OOPCKGS.Select(q => q.ZipPath));
        }

        /// <summary>
        /// Expands one XML step into one BuildStep per list item. Each item is bound to varName in
        /// Vars, so that {varName} in the name and parameter resolves to it, and is unbound again
        /// afterwards. Example: Pckgs = [a.cab, b.cab] with parameter "/add {PATH_PE_PCKG}" yields
        /// two steps, "/add a.cab" and "/add b.cab". An empty list yields no step at all.
        /// </summary>
        private static void ProcessFillStep(XmlNode pNode, string varName, IEnumerable<string> list)
        {
            foreach (string item in list)
            {
                if (item == null)
                    continue;
                // Add throws ArgumentException if varName is already a key, so these loop names
                // must never appear among the config vars.
                Vars.Add(varName, item);

                string? name = pNode.Attributes!["name"].Value;
                string? param = pNode.SelectSingleNode("parameter")!.InnerText;
                string? expRet = pNode.SelectSingleNode("expectedreturn")!.InnerText;

                if (name == null || param == null || expRet == null)
                    continue;

                ReplaceVARS(ref name);
                ReplaceVARS(ref param);

                // expectedreturn is parsed as a decimal Int16; non-numeric text throws
                // FormatException, which is not caught here.
                var er = Convert.ToInt16(expRet);

                var s = new BuildStep(name, param, er);
                Steps.Add(s);

                // Unbinding lets the next item Add the same key again and keeps the placeholder
                // from leaking into later steps.
                Vars.Remove(varName);
            }
        }

        /// <summary>
        /// Rebuilds Steps in XML document order, with foreach expansions placed inline where their
        /// node stands. A foreach value other than PACKAGE, OOPACKAGE or DRV falls through to the
        /// plain single-step branch.
        /// </summary>
        public static void FillSteps(XmlDocument doc)
        {
            Steps.Clear();
            XmlNodeList? nodeSteps = doc.SelectNodes("cycle/steps/step");
            if (nodeSteps == null)
            {
                return;
            }

            foreach (XmlNode? step in nodeSteps)
            {
                bool isPackageStep = false;
                bool isOOPackageStep = false;
                bool isDriverStep = false;

                if (step.Attributes["foreach"] != null)
                {
                    switch (step.Attributes["foreach"]!.Value)
                    {
                        case "PACKAGE":
                            isPackageStep = true;
                            break;

                        case "OOPACKAGE":
                            isOOPackageStep = true;
                            break;

                        case "DRV":
                            isDriverStep = true;
                            break;
                    }
                }

                if (isPackageStep)
                {
                    ProcessFillPackageStep(step);
                }
                else if (isDriverStep)
                {
                    ProcessFillDriverStep(step);
                }
                else if (isOOPackageStep)
                {
                    ProcessFillOOPackage(step);
                }
                else
                {
                    XmlNode? parm = step.SelectSingleNode("parameter");
                    if(parm == null)
                    {
                        LogClass.LogException(new KeyNotFoundException("parameter"));
                    }
                    // name and parameter are expanded against Vars as it stands now, so only
                    // placeholders already defined at fill time are resolved.
                    var s = new BuildStep(ReplaceVARS(step.Attributes["name"]!.Value), ReplaceVARS(parm!.InnerText), Convert.ToInt16(step.SelectSingleNode("expectedreturn")!.InnerText));
                    Steps.Add(s);
                }
            }
            // StepsCount is refreshed only here; FillFunctions does not change it.
            StepsCount = Steps.Count;
        }

        /// <summary>
        /// For each key whose {key} appears, every occurrence is replaced and the result is
        /// expanded again, so a value that contains other placeholders resolves fully. Matching is
        /// ordinal and case-sensitive, and unknown placeholders stay as written. A value must not
        /// contain its own placeholder, directly or through other values, or the recursion does not
        /// end.
        /// </summary>
        private static string ReplaceVARS(string s)
        {
            foreach (var i in Vars.Keys)
            {
                if (s.Contains("{" + i + "}"))
                {
                    s = s.Replace("{" + i + "}", Vars[i]);
                    s = ReplaceVARS(s);
                }
            }

            return s;
        }

        /// <summary>
        /// In-place form of the expansion above; each substitution's result is expanded further
        /// through the returning overload.
        /// </summary>
        private static void ReplaceVARS(ref string s)
        {
            foreach (var i in Vars.Keys)
            {
                if (s.Contains("{" + i + "}"))
                {
                    s = s.Replace("{" + i + "}", Vars[i]);
                    s = ReplaceVARS(s);
                }
            }
        }

        /// <summary>
        /// Writes PATH_TEMP\Contents.txt, overwriting any existing file. contentsTxtStart is a
        /// format string with {0}=product, {1}=productVersion and {2}=the current time in the UI
        /// culture. It is followed by each package name on its own line and then contentsTxtEnd
        /// verbatim, unformatted.
        /// </summary>
        public static void CreateContentTxt(string contentsTxtStart, string contentsTxtEnd, string product, string productVersion)
        {
            var file = File.CreateText(Path.Combine(Vars["PATH_TEMP"], "Contents.txt"));
            // Braces in contentsTxtStart that are not valid format items make string.Format throw
            // FormatException.
            file.Write(string.Format(System.Globalization.CultureInfo.CurrentUICulture, contentsTxtStart, product, productVersion, DateTime.Now));
            foreach (OOProductXML? pckg in OOPCKGS)
            {
                if (pckg is not null)
                {
                    file.WriteLine(pckg.Name);
                }
            }
            file.Write(contentsTxtEnd);
            file.Close();
        }

        /// <summary>
        /// Fills Functions from cycle/functions/function. The key is the raw name attribute while
        /// the BuildStep holds the expanded name, so callers must look up with the unexpanded name.
        /// A duplicate name throws ArgumentException from Add.
        /// </summary>
        public static void FillFunctions(XmlDocument doc)
        {
            Functions.Clear();
            XmlNodeList? functions = doc.SelectNodes("cycle/functions/function");
            if (functions == null)
            {
                return;
            }

            foreach (XmlNode? function in functions)
            {
                if (function.Attributes != null)
                {
                    XmlNode? parm = function.SelectSingleNode("parameter");
                    var s = new BuildStep(ReplaceVARS(function.Attributes["name"]!.Value), ReplaceVARS(parm!.InnerText), Convert.ToInt16(function.SelectSingleNode("expectedreturn")!.InnerText));
                    if (function.Attributes != null)
                    {
                        Functions.Add(function.Attributes["name"]!.Value, s);
                    }
                }
            }
        }

        /// <summary>
        /// Collects the licenses to write into startupPath\ooregman.cfg. It first picks the main
        /// product and finds its validated edition. It then adds, for each package, either the
        /// licenses compatible with that edition or the package's first license with a serial
        /// number.
        /// </summary>
        public static void CreateRegmanCFG(string startupPath)
        {
            List<CfgLicense> list = new List<CfgLicense>();
            bool isTrial = false;
            // TimeLimited is written by CheckLicense, so isTrial reflects checks made before this
            // method, not the ones made further down.
            foreach (var pckg in OOPCKGS.Where(q => q is not null && q.MainProduct && q.Licenses.Any(r => r.TimeLimited)))
            {
                isTrial = true;
            }

            // Products flagged MainProduct are preferred, falling back to products that need a
            // licence. If neither exists, the method returns before WriteCFG and no cfg file is
            // written.
            IEnumerable<OOProductXML> main = OOPCKGS.Where(q => q.MainProduct);
            if (main.Count() == 0)
            {
                main = OOPCKGS.Where(q => q.NeedLicence);
            }
            if (main.Count() == 0)
            {
                return;
            }
            OOProductXML mainProd = main.First();
            // This stays UnbekannteEdition unless one of the main product's licenses validates as
            // one of the seven editions listed below. In that case only licenses whose edition
            // also validates as UnbekannteEdition, or lists it as compatible, would match later.
            NativeMethods.ProductSubVersion mainProductSubVersion = NativeMethods.ProductSubVersion.UnbekannteEdition;
            foreach (CfgLicense lic in mainProd.Licenses)
            {
                CfgLicense myLic = lic;
                if (CheckLicense(mainProd, ref myLic, out NativeMethods.ProductSubVersion productSubVersion))
                {
                    if (productSubVersion == NativeMethods.ProductSubVersion.AdminEdition ||
                        productSubVersion == NativeMethods.ProductSubVersion.TechEdition ||
                        productSubVersion == NativeMethods.ProductSubVersion.EnterpriseEdition ||
                        productSubVersion == NativeMethods.ProductSubVersion.ProfessionalEdition ||
                        productSubVersion == NativeMethods.ProductSubVersion.CorporateEdition ||
                        productSubVersion == NativeMethods.ProductSubVersion.SiteEdition ||
                        productSubVersion == NativeMethods.ProductSubVersion.PersonalEdition)
                    {
                        mainProductSubVersion = productSubVersion;
                        break;
                    }
                }
            }

            foreach (OOProductXML? pckg in OOPCKGS)
            {
                if (pckg is not null)
                {
                    // All is true for an empty list too, so packages with no licenses, or with no
                    // serial numbers at all, contribute nothing.
                    if (!pckg.Licenses.All(q => q.SerialNo is null))
                    {
                        if (pckg.IgnoreCfgIfTrial && isTrial)
                        {
                            continue;
                        }

                        // Packages with several XML licence entries are validated edition by
                        // edition. A package with a single entry skips validation and takes its
                        // first license with a serial.
                        if(pckg.XmlLicence.Length > 1)
                        {
                            foreach (CfgLicense lic in pckg.Licenses)
                            {
                                CfgLicense myLic = lic;
                                if (CheckLicense(pckg, ref myLic, out NativeMethods.ProductSubVersion productSubVersion))
                                {
                                    if (productSubVersion == mainProductSubVersion)
                                    {
                                        list.Add(myLic);
                                    }
                                    else
                                    {
                                        // A license of another edition is still accepted when its
                                        // XML entry lists the main product's edition among its
                                        // compatible editions. Edition names are compared as exact
                                        // strings against the enum names.
                                        foreach (xmlLicense xmllic in pckg.XmlLicence)
                                        {
                                            if (xmllic.Edition.Equals(productSubVersion.ToString()))
                                            {
                                                if (xmllic.CompatibleEditions.Edition.ToList().Any(q => q.Equals(mainProductSubVersion.ToString())))
                                                {
                                                    list.Add(myLic);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            continue;
                        }
                        // The All check above guarantees at least one license with a serial
                        // number, so First cannot throw here.
                        CfgLicense pckgLic = pckg.Licenses.First(q => q.SerialNo is not null);
                        list.Add(pckgLic);
                    }
                }
            }
            RegMan.WriteCFG(Path.Combine(startupPath, "ooregman.cfg"), list);
        }

        /// <summary>
        /// Reads config.xml from the product zip and returns the deserialized product with ZipPath
        /// set. One CfgLicense, holding only its SubKey, is appended per XML licence entry, so
        /// those licenses follow XmlLicence order. Any exception, including a null deserialization
        /// result reaching prod.ZipPath, is logged and null is returned.
        /// </summary>
        public static OOProductXML? ParseZipFile(string z)
        {
            try
            {
                string configFile = ServiceFunctions.ExtractZip(z!, "config.xml");
                if (string.IsNullOrWhiteSpace(configFile))
                {
                    return null;
                }

                OOProductXML? prod = Serialization.DeserializeObject<OOProductXML>(File.ReadAllText(configFile))!;
                prod.ZipPath = z;
                if (prod.XmlLicence != null && prod.XmlLicence.Length > 0)
                {
                    foreach (xmlLicense lic in prod.XmlLicence)
                    {
                        prod.Licenses.Add(new CfgLicense { SubKey = lic.RegLicKey });
                    }
                }
                return prod;
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
            }

            return null;
        }

        /// <summary>
        /// Tries each XML licence entry in turn: extract its license DLL, ask it for the license's
        /// validity and edition, and return true at the first entry whose declared edition matches
        /// the valid edition the DLL reports. productSubVersion then holds that edition; in every
        /// false case it is UnbekannteEdition, except after an edition name fails to parse. An
        /// unknown edition name in config.xml ends the whole check at once, and extraction or DLL
        /// failures are logged and yield false.
        /// </summary>
        public static bool CheckLicense(OOProductXML prod, ref CfgLicense lic, out NativeMethods.ProductSubVersion productSubVersion)
        {

            productSubVersion = NativeMethods.ProductSubVersion.UnbekannteEdition;

            if (prod.XmlLicence == null)
            {
                return false;
            }
            try
            {
                foreach (xmlLicense xmllic in prod.XmlLicence)
                {
                    // A process can only load a DLL of its own bitness, so the 64- or 32-bit
                    // license DLL is chosen to match.
                    string licDll = ServiceFunctions.ExtractZip(prod.ZipPath!, Environment.Is64BitProcess ? xmllic.LicenceDll64 : xmllic.LicenceDll32);
                    if (string.IsNullOrWhiteSpace(licDll))
                    {
                        var e = new Exception("Error extracting license dll. LastError: " + Marshal.GetLastWin32Error());
                        throw e;
                    }

                    string path = Path.GetDirectoryName(licDll);
                    ZipDirectories.Add(path);

                    // User, company and serial are trimmed and upper-cased before being passed to
                    // the DLL; null fields become empty strings.
                    NativeMethods.LICENSE_DATA l = new()
                    {
                        szUser = lic.User is null ? string.Empty : lic.User.ToUpper().Trim(),
                        szCompany = lic.Company is null ? string.Empty : lic.Company.ToUpper().Trim(),
                        szSerial = lic.SerialNo is null ? string.Empty : lic.SerialNo.ToUpper().Trim()
                    };

                    NativeMethods.LICENSE_INFORMATION info = new();
                    NativeMethods.GetLicenseInformation(ref l, ref info, licDll);
                    // Overwritten on every entry tried, so after a failed check it holds the
                    // result from the last entry. CreateRegmanCFG later reads it to detect trial
                    // licenses.
                    lic.TimeLimited = NativeMethods.IsTimeLimited(ref l, licDll);
                    // The edition name is parsed case-insensitively against the enum, for example
                    // "techedition" matches TechEdition.
                    if(!Enum.TryParse<NativeMethods.ProductSubVersion>(xmllic.Edition, true, out productSubVersion))
                    {
                        LogClass.WriteToLog($"Unknown edition {xmllic.Edition} defined in config.xml for product {prod.Name}");
                        return false;
                    }
                    // The DLL must report the license as valid and for exactly the edition this
                    // entry declares; a valid license of another edition moves on to the next
                    // entry.
                    if (info.bValid && info.dwProductSubVersion == productSubVersion) 
                        return true;
                    productSubVersion = NativeMethods.ProductSubVersion.UnbekannteEdition;
                    LogClass.WriteToLog($"License check failed for product {prod.Name}. " +
                                        $"Expected edition: {xmllic.Edition}, License edition: {info.dwProductSubVersion}");
                }
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Adds an Allow FullControl rule for BUILTIN\Administrators, inherited by subfolders and
        /// files, to dirName. It returns false after logging when the folder is missing or any step
        /// throws.
        /// </summary>
        public static bool SetAdministratorsAccess(string dirName)
        {
            try
            {
                if (!processTokenAdjusted)
                {
                    AdjustProcessToken();
                }

                if (!Directory.Exists(dirName))
                {
                    throw new Exception("Directory " + dirName + " does not exist, so permissions cannot be set.");
                }

                DirectoryInfo targetDir = new(dirName);
                DirectorySecurity dirSec = targetDir.GetAccessControl();
                // The well-known SID is used instead of the group name, which differs on localized
                // Windows installations.
                SecurityIdentifier mySid =
                    new (WellKnownSidType.BuiltinAdministratorsSid, null);
                InheritanceFlags inheritanceFlags =
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                // NoPropagateInherit limits inheritance of this rule to the directory's immediate
                // children. AddAccessRule merges the rule with any existing Allow rule for
                // Administrators.
                FileSystemAccessRule adminsfsAccRule = new (mySid,
                    FileSystemRights.FullControl,
                    inheritanceFlags,
                    PropagationFlags.NoPropagateInherit,
                    AccessControlType.Allow);
                dirSec.AddAccessRule(adminsfsAccRule);
                targetDir.SetAccessControl(dirSec);
                LogClass.WriteToLog("Administrators FullControl Permissions were set for directory " + dirName);
                return true;
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Recursively copies files, then subfolders, overwriting existing files. Cancellation is
        /// checked before starting and before each file and each subfolder, so a cancelled build
        /// leaves a partial copy and returns without error. Copy errors propagate to the caller; a
        /// failed permission change is only logged.
        /// </summary>
        public static void CopyFolder(string sourceFolder, string destFolder)
        {
            if (BuildCancellation.IsCancellationRequested)
            {
                return;
            }

            if (!Directory.Exists(destFolder))
            {
                LogClass.WriteToLog("Create folder: " + destFolder);
                Directory.CreateDirectory(destFolder);
            }
            else
            {
                // Only a destination that already exists is opened up to Administrators before files
                // are overwritten. A newly created folder keeps its inherited permissions.
                SetAdministratorsAccess(destFolder);
            }
            string[] files = Directory.GetFiles(sourceFolder);

            foreach (string file in files)
            {
                if (BuildCancellation.IsCancellationRequested)
                {
                    return;
                }

                string? name = Path.GetFileName(file);
                if (name is not null)
                {
                    string dest = Path.Combine(destFolder, name);
                    if (File.Exists(dest))
                    {
                        // File.Delete fails on read-only files, so the attributes are reset first;
                        // the target is then removed and copied fresh.
                        File.SetAttributes(dest, FileAttributes.Normal);
                        File.Delete(dest);
                    }
                    File.Copy(file, dest, true);
                }
            }

            string[] folders = Directory.GetDirectories(sourceFolder);

            foreach (string folder in folders)
            {
                if (BuildCancellation.IsCancellationRequested)
                {
                    return;
                }

                string? name = Path.GetFileName(folder);
                if (name is not null)
                {
                    string dest = Path.Combine(destFolder, name);
                    CopyFolder(folder, dest);
                }
            }
        }

        /// <summary>
        /// Returns false at the first unmet requirement. Only entries with Root "HostMachine" are
        /// checked, against HKLM of the machine running the build; entries with other roots pass. A
        /// product with no registry entries passes.
        /// </summary>
        private static bool CheckRegistryDependencies(OOProductXML prod)
        {
            if (prod.Registry != null && prod.Registry.Length > 0)
            {
                foreach (xmlRegistry reg in prod.Registry)
                {
                    if (reg.Root == "HostMachine")
                    {
                        // The 64-bit view is opened so that a 32-bit process reads the real keys
                        // rather than the WOW6432Node redirect.
                        RegistryKey? regRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                        var regHost = regRoot.OpenSubKey(reg.Subkey);
                        if (regHost is null)
                        {
                            return false;
                        }
                        if (reg.RegistryValue != null && reg.RegistryValue.Length > 0)
                        {
                            foreach (xmlRegistryValue regVal in reg.RegistryValue)
                            {
                                // A named value must exist in the key. An unnamed entry instead
                                // acts as a pattern test over the key's value names.
                                if (!string.IsNullOrWhiteSpace(regVal.ValueName))
                                {
                                    if (regHost.GetValue(regVal.ValueName) is null)
                                    {
                                        return false;
                                    }
                                }
                                else
                                {
                                    bool found = false;
                                    foreach (var valueName in regHost.GetValueNames())
                                    {
                                        // Any value name containing any entry's pattern in this
                                        // list satisfies the test, not only this entry's pattern;
                                        // the test is ordinal and case-sensitive. Example: value
                                        // "FooBar" matches pattern "Bar".
                                        if (reg.RegistryValue.Any(q => valueName.Contains(q.ValuePattern)))
                                        {
                                            found = true;
                                            break;
                                        }
                                    }

                                    if (!found)
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }

                return true;
            }

            return true;
        }

        /// <summary>
        /// Dependencies are currently the registry requirements alone.
        /// </summary>
        public static bool CheckDependencies(OOProductXML prod)
        {
            return CheckRegistryDependencies(prod);
        }

        /// <summary>
        /// Writes one value into the offline hive file at hive, mounted as HKLM\TempHive. Backup
        /// and restore privileges are enabled first, since RegLoadKey requires them.
        /// Registry.SetValue creates the subkey if it is missing. Errors are logged and not
        /// rethrown, so the caller cannot tell that the write failed.
        /// </summary>
        public static void AddRegistryKey(string hive, string subkey, string valuename, object valuecontent, RegistryValueKind valuekind)
        {
            try
            {
                if (!processTokenAdjusted)
                {
                    AdjustProcessToken();
                    processTokenAdjusted = true;
                }

                if (currentLoadedHive != hive)
                {
                    // Whatever hive is mounted is unloaded first. When none is loaded this call
                    // fails, and its result is ignored.
                    NativeMethods.RegUnLoadKey(NativeMethods.HKEY_LOCAL_MACHINE, "TempHive");
                    long res = NativeMethods.RegLoadKey(NativeMethods.HKEY_LOCAL_MACHINE, "TempHive", hive);
                    if (res != 0)
                    {
                        throw new Exception("RegLoadKey Error:" + res);
                    }

                    // The hive is recorded only after a successful load, so a failed load is
                    // retried on the next call.
                    currentLoadedHive = hive;
                }

                Registry.SetValue(@"HKEY_LOCAL_MACHINE\TempHive\" + subkey, valuename, valuecontent, valuekind);
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
            }
        }

        /// <summary>
        /// Returns the Win32 status of RegUnLoadKey (0 on success). currentLoadedHive is cleared
        /// even when unloading fails, and a privilege error is only logged before the unload is
        /// still attempted.
        /// </summary>
        public static uint UnloadTempHive()
        {
            try
            {
                if (!processTokenAdjusted)
                {
                    AdjustProcessToken();
                    processTokenAdjusted = true;
                }
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
            }

            currentLoadedHive = null;
            return NativeMethods.RegUnLoadKey(NativeMethods.HKEY_LOCAL_MACHINE, "TempHive");
        }

        /// <summary>
        /// Enables SeRestorePrivilege and SeBackupPrivilege on the current process token, one
        /// AdjustTokenPrivileges call per privilege using a single-entry structure (Count = 1). Any
        /// failing API call throws a plain Exception.
        /// </summary>
        private static void AdjustProcessToken()
        {
            IntPtr token;
            NativeMethods.TokPriv1Luid restorePriv = new NativeMethods.TokPriv1Luid();
            NativeMethods.TokPriv1Luid backupriv = new NativeMethods.TokPriv1Luid();

            bool result = NativeMethods.OpenProcessToken(NativeMethods.GetCurrentProcess(), NativeMethods.TOKEN_ADJUST_PRIVILEGES | NativeMethods.TOKEN_QUERY, out token);
            if (!result)
            {
                throw new Exception("OpenProcess Error");
            }

            result = NativeMethods.LookupPrivilegeValue(null, NativeMethods.SE_RESTORE_NAME, out NativeMethods.LUID luidr);
            if (!result)
            {
                throw new Exception("LookupPrivilegeValue Error");
            }

            result = NativeMethods.LookupPrivilegeValue(null, NativeMethods.SE_BACKUP_NAME, out NativeMethods.LUID luidb);
            if (!result)
            {
                throw new Exception("LookupPrivilegeValue Error");
            }

            restorePriv.Attr = NativeMethods.SE_PRIVILEGE_ENABLED;
            restorePriv.Luid = luidr;
            restorePriv.Count = 1;
            backupriv.Attr = NativeMethods.SE_PRIVILEGE_ENABLED;
            backupriv.Luid = luidb;
            backupriv.Count = 1;

            result = NativeMethods.AdjustTokenPrivileges(
                token, false, ref restorePriv, 0, IntPtr.Zero, IntPtr.Zero);
            if (!result)
            {
                throw new Exception("AdjustTokenPrivileges Error: " + Marshal.GetLastWin32Error());
            }

            result = NativeMethods.AdjustTokenPrivileges(
                token, false, ref backupriv, 0, IntPtr.Zero, IntPtr.Zero);
            if (!result)
            {
                throw new Exception("AdjustTokenPrivileges Error: " + Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Reads one value from the offline hive using the same mount logic as AddRegistryKey.
        /// Registry.GetValue returns null when the key or the value does not exist. Unlike
        /// AddRegistryKey, errors are logged and rethrown.
        /// </summary>
        public static object? GetRegistryKey(string hive, string subkey, string valuename)
        {
            try
            {
                if (!processTokenAdjusted)
                {
                    AdjustProcessToken();
                }

                if (currentLoadedHive != hive)
                {
                    NativeMethods.RegUnLoadKey(NativeMethods.HKEY_LOCAL_MACHINE, "TempHive");
                    long res = NativeMethods.RegLoadKey(NativeMethods.HKEY_LOCAL_MACHINE, "TempHive", hive);
                    if (res != 0)
                    {
                        throw new Exception("RegLoadKey Error:" + res);
                    }

                    currentLoadedHive = hive;
                }

                return Registry.GetValue(@"HKEY_LOCAL_MACHINE\TempHive\" + subkey, valuename, null);
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
                throw;
            }
        }

        public static uint GetFirmwareType() => MelsaRa.Shared.WinRE.WinRE.GetFirmwareType();

        public static bool IsWindowsUEFI() => MelsaRa.Shared.WinRE.WinRE.IsWindowsUEFI();

        /// <summary>
        /// Runs bcdedit.exe from the search path, blocks until it exits, and logs and returns its
        /// exit code (0 on success). Output is not captured.
        /// </summary>
        public static int BcdEdit(string arguments)
        {
            Process p = new Process();
            p.StartInfo = new ProcessStartInfo("bcdedit.exe", arguments);
            p.Start();
            p.WaitForExit();
            LogClass.WriteToLog($"\"bcdedit {arguments}\" returns {p.ExitCode}");
            return p.ExitCode;
        }

        /// <summary>
        /// True when <paramref name="driveLetter"/> is the drive of the prepared USB small partition.
        /// </summary>
        public static bool IsPreparedPartition(char driveLetter)
        {
            // The input letter is upper-cased before comparing, so this only matches if the stored
            // letter is upper case. It returns false when no letter is set.
            var prepared = Constants.PreparedPartitionLetter;
            return prepared.HasValue && char.ToUpperInvariant(driveLetter) == prepared.Value;
        }

        /// <summary>
        /// Verifies that the partition on <paramref name="driveLetter"/> is a usable USB small
        /// partition: ready, FAT32, labelled OODI, free of foreign content (beyond the volume's
        /// own housekeeping entries) and large enough for the files under <paramref name="mediaPath"/>.
        /// </summary>
        /// <returns>
        /// Null when the partition qualifies; otherwise a user-displayable reason.
        /// </returns>
        public static string? CheckPreparedPartition(char driveLetter, string mediaPath)
        {
            // Checks run in order and the first failure is returned as the reason: ready, FAT32,
            // label OODI, empty root, no file too big, total size fits.
            char normalizedLetter = char.ToUpperInvariant(driveLetter);
            string driveName = normalizedLetter + ":";

            try
            {
                DriveInfo drive = new(driveName + @"\");
                if (!drive.IsReady)
                {
                    return "the partition is not ready";
                }
                if (!string.Equals(drive.DriveFormat, "FAT32", StringComparison.OrdinalIgnoreCase))
                {
                    return "the partition is " + drive.DriveFormat + ", not FAT32";
                }
                if (!string.Equals(drive.VolumeLabel, "OODI", StringComparison.OrdinalIgnoreCase))
                {
                    return $"the partition is labelled '{drive.VolumeLabel}', not 'OODI'";
                }
                // Any root entry other than "System Volume Information" counts as foreign content.
                if (Directory.EnumerateFileSystemEntries(drive.RootDirectory.FullName).Any(entry =>
                    !string.Equals(Path.GetFileName(entry), "System Volume Information", StringComparison.OrdinalIgnoreCase)))
                {
                    return "the partition is not empty";
                }

                List<FileInfo> payload = Directory.EnumerateFiles(mediaPath, "*", SearchOption.AllDirectories)
                                                  .Select(file => new FileInfo(file))
                                                  .ToList();

                // uint.MaxValue is 4,294,967,295 bytes, the largest file FAT32 can hold. A
                // 4,294,967,296-byte boot.wim is therefore rejected.
                FileInfo? oversizedFile = payload.FirstOrDefault(file => file.Length > uint.MaxValue);
                if (oversizedFile != null)
                {
                    return $"{oversizedFile.Name} ({oversizedFile.Length} bytes) exceeds FAT32's 4 GB file limit";
                }

                // Only raw file lengths are summed; cluster slack and directory entries are not
                // counted.
                long payloadSize = payload.Sum(file => file.Length);
                if (payloadSize > drive.AvailableFreeSpace)
                {
                    return $"the payload ({payloadSize} bytes) does not fit into {drive.AvailableFreeSpace} bytes";
                }

                LogClass.WriteToLog($"Prepared partition {driveName}: {payloadSize} bytes payload, {drive.AvailableFreeSpace} bytes free");
                return null;
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
                return "the partition could not be checked (" + ex.Message + ")";
            }
        }

        /// <summary>
        /// Root of the superseded ExclusiveMode layout.
        /// </summary>
        private static string ExclusiveModeRootDirectory => Path.Combine("C:\\", ExclusiveModeFolderName);

        /// <summary>
        /// Gives C:\ExclusiveMode\&lt;guid&gt; in the default hyphenated GUID format.
        /// </summary>
        private static string GetExclusiveModeDirectory(Guid guid) =>
            Path.Combine(ExclusiveModeRootDirectory, guid.ToString());

        /// <summary>
        /// Copies the boot image into the superseded ExclusiveMode layout and adds a ramdisk
        /// boot entry for it.
        /// </summary>
        [Obsolete("Writes the superseded C:\\ExclusiveMode layout. Use BootIntegration.Integrate.")]
        public static Guid PrepareWinRE(string productName, string productVersion)
        {
            // A new GUID names both the folder and the BCD entry. Vars must already hold WIM_FILE
            // from FillConfigVars. bcdedit exit codes are logged but not checked, so a failing
            // command does not stop the sequence.
            Guid guid = Guid.NewGuid();
            var exclusivePath = Path.Combine(ExclusiveModeFolderName, guid.ToString());
            var exclusivePathDir = GetExclusiveModeDirectory(guid);

            var bootwim = "boot.wim";

            LogClass.WriteToLog("Create folder: " + exclusivePathDir);
            Directory.CreateDirectory(exclusivePathDir);

            File.Copy(Vars["WIM_FILE"], Path.Combine(exclusivePathDir, bootwim), true);
            // boot.sdi is copied from the host's own Windows boot files, so that path must exist
            // on the machine running the build.
            File.Copy(@"C:\Windows\Boot\DVD\EFI\boot.sdi", Path.Combine(exclusivePathDir, "boot.sdi"), true);

            // The tripled braces in the interpolated string produce one literal pair around the
            // GUID, for example /create {xxxxxxxx-xxxx-...} /d "...".
            BcdEdit($"/create {{{guid}}} /d \"{productName} {productVersion} {DateTime.Now}\" -application osloader");
            // The ramdisk path is relative to C:, for example [C:]\ExclusiveMode\<guid>\boot.wim,
            // followed by the shared {ramdiskoptions} object.
            BcdEdit($"/set {{{guid}}} device ramdisk=[C:]\\{Path.Combine(exclusivePath, bootwim)},{{ramdiskoptions}}");

            // UEFI firmware boots winload.efi, while BIOS boots winload.exe.
            if (IsWindowsUEFI())
                BcdEdit($"/set {{{guid}}} path \\windows\\system32\\winload.efi");
            else
                BcdEdit($"/set {{{guid}}} path \\windows\\system32\\winload.exe");

            BcdEdit($"/set {{{guid}}} osdevice ramdisk=[C:]\\{Path.Combine(exclusivePath, bootwim)},{{ramdiskoptions}}");
            BcdEdit($"/set {{{guid}}} systemroot \\windows");
            BcdEdit($"/set {{{guid}}} winpe yes");
            BcdEdit($"/set {{{guid}}} nx optin");
            BcdEdit($"/set {{{guid}}} detecthal yes");

            // ramdiskoptions
            BcdEdit("/create {ramdiskoptions}");
            // If {ramdiskoptions} already exists, the create above fails and its result is
            // ignored. These set calls then overwrite its SDI location with this entry's folder.
            BcdEdit("/set {ramdiskoptions} ramdisksdidevice partition=C:");
            BcdEdit("/set {ramdiskoptions} ramdisksdipath \\" + Path.Combine(exclusivePath, "boot.sdi"));

            // The entry is appended last in the boot menu, and a 5-second timeout keeps the menu
            // visible. The legacy policy on the default entry gives the text-mode boot menu.
            BcdEdit($"/displayorder {{{guid}}} /addlast");
            BcdEdit("/timeout 5");
            BcdEdit("/set {default} bootmenupolicy legacy");
            BcdEdit("/set {globalsettings} highestmode off");

            return guid;
        }

        /// <summary>
        /// Removes a boot entry and its folder from the superseded ExclusiveMode layout.
        /// </summary>
        [Obsolete("Migration only - removes entries in the superseded C:\\ExclusiveMode layout.")]
        public static void CleanupWinRE(Guid guid)
        {
            // The BCD entry is deleted before the folder, whatever the folder's state. The shared
            // {ramdiskoptions} object is left in place.
            BcdEdit($"/delete {{{guid}}}");

            string directoryToCleanUp = GetExclusiveModeDirectory(guid);
            try
            {
                if (Directory.Exists(directoryToCleanUp))
                {
                    LogClass.WriteToLog("Delete folder: " + directoryToCleanUp);
                    Directory.Delete(directoryToCleanUp, true);
                }
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
            }

            // Remove the ExclusiveMode parent directory on a best-effort basis, only when it is empty.
            try
            {
                // The root folder is deleted only when empty, so folders belonging to other
                // entries survive.
                if (Directory.Exists(ExclusiveModeRootDirectory)
                    && !Directory.EnumerateFileSystemEntries(ExclusiveModeRootDirectory).Any())
                {
                    LogClass.WriteToLog("Delete folder: " + ExclusiveModeRootDirectory);
                    Directory.Delete(ExclusiveModeRootDirectory);
                }
            }
            catch (Exception ex)
            {
                LogClass.LogException(ex);
            }
        }

        /// <summary>
        /// Enables the take-ownership privilege, makes the current user the file's owner, then
        /// grants that user FullControl. The owner is written first because, as owner, the user may
        /// then write the access list. Only PrivilegeNotHeldException is caught and turned into
        /// false; other errors propagate, after the privilege is reverted in finally.
        /// </summary>
        public static bool TakeOwnershipOfFile(string filepath)
        {
            FileInfo fInfo = new FileInfo(filepath);
            FileSecurity fSecurity = fInfo.GetAccessControl();
            Privilege? priv = null;
            bool bSuccess = false;
            try
            {
                // Enable the required privilege
                priv = new Privilege(Privilege.TakeOwnership);
                priv.Enable();
                // Set Owner  
                NTAccount ntAccount = new NTAccount(Environment.UserDomainName, Environment.UserName);
                fSecurity.SetOwner(ntAccount);
                fInfo.SetAccessControl(fSecurity);

                // Set FullControl  
                FileSystemAccessRule fsAccessRule = new FileSystemAccessRule(ntAccount, FileSystemRights.FullControl, AccessControlType.Allow);
                // SetAccessRule replaces any existing Allow rules for this account instead of
                // adding to them.
                fSecurity.SetAccessRule(fsAccessRule);
                fInfo.SetAccessControl(fSecurity);

                bSuccess = true;
            }
            catch (PrivilegeNotHeldException e)
            {
                // Log Message  
                LogClass.LogException(e);
            }
            finally
            {
                priv?.Revert(); // Revert privilege  
            }
            return bSuccess;
        }

        /// <summary>
        /// Same sequence as TakeOwnershipOfFile for a directory. The FullControl rule is created
        /// without inheritance flags, so it covers only the directory itself, not its contents.
        /// </summary>
        public static bool TakeOwnershipOfDirectory(string folderpath)
        {
            DirectoryInfo fInfo = new DirectoryInfo(folderpath);
            DirectorySecurity fSecurity = fInfo.GetAccessControl();
            Privilege? priv = null;
            bool bSuccess = false;
            try
            {
                // Enable the required privilege
                priv = new Privilege(Privilege.TakeOwnership);
                priv.Enable();
                // Set Owner  
                NTAccount ntAccount = new NTAccount(Environment.UserDomainName, Environment.UserName);
                fSecurity.SetOwner(ntAccount);
                fInfo.SetAccessControl(fSecurity);

                // Set FullControl  
                FileSystemAccessRule fsAccessRule = new FileSystemAccessRule(ntAccount, FileSystemRights.FullControl, AccessControlType.Allow);
                fSecurity.SetAccessRule(fsAccessRule);
                fInfo.SetAccessControl(fSecurity);

                bSuccess = true;
            }
            catch (PrivilegeNotHeldException e)
            {
                // Log Message  
                LogClass.LogException(e);
            }
            finally
            {
                priv?.Revert(); // Revert privilege  
            }
            return bSuccess;
        }
    }
}
