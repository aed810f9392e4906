/*
 * Answers the client module's pass-through calls, each taking and returning a PropertyBag keyed by
 * small integer indexes. It finds a named site in applicationHost.config, reports its content
 * folder and id, reads, creates, saves and syntax-checks that folder's rules.cr, and reads or
 * writes per-site settings under HKLM. Site lookups walk sites, then application elements, then
 * virtual directories, and stop at the first hit. Methods that write to a caller-supplied path
 * pass it through IsSiteRulesFile first, and a non-Cancel DialogResult argument means
 * makerulesfile rewrites rules.cr from a template. Most failures come back as null or as nothing
 * rather than as an exception.
 */
using System;
using System.Linq;
using Microsoft.Web.Management.Server;
using Microsoft.Web.Administration;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
namespace CacheRightServer
{
    class CacheRightServerService : ZenviLio.P80ActManagerServerService
    {
        /// <summary>
        /// Static, so every service object shares one instance; each validate call replaces it with
        /// a fresh one before using it.
        /// </summary>
        static Syntaxlibrary m_Syntaxlibrary;
        /// <summary>
        /// Expects exactly two entries, of which only index 1, the site name, is read. Result index
        /// 0 is the expanded physical path of the first virtual directory under the site's first
        /// application element, and index 1 is the site id. The result is null when the count is
        /// wrong, no site matches, or the configuration read fails.
        /// </summary>
        [ModuleServiceMethod(PassThrough = true)]
        public PropertyBag GetSiteInfo(PropertyBag pbdata)
        {
            PropertyBag ret = new PropertyBag();
            if (pbdata == null || 2 != pbdata.Count)
            {
                return null;
            }
            string site = (string)pbdata[1];
            string siteid;
            try
            {
                ServerManager serverManager = new ServerManager();
                Configuration config = serverManager.GetApplicationHostConfiguration();
                ConfigurationSection sitesSection = config.GetSection("system.applicationHost/sites");
                ConfigurationElementCollection sitesCollection = sitesSection.GetCollection();
                foreach (ConfigurationElement siteelem in sitesCollection)
                {
                    // String.Compare here is case-sensitive, so a site named "Default Web Site" is
                    // not found when the caller sends "default web site".
                    if (String.Compare(siteelem.GetAttributeValue("name").ToString(), site) == 0)
                    {
                        ConfigurationElementCollection siteappsCol = siteelem.GetCollection();
                        siteid = siteelem.GetAttributeValue("id").ToString();
                        foreach (ConfigurationElement appelem in siteappsCol)
                        {
                            if (String.Compare(appelem.ElementTagName, "application", true) == 0)
                            {
                                ConfigurationElementCollection appvdCol = appelem.GetCollection();
                                // Unlike GetRulesFile, this loop does not check the child's tag
                                // name and returns on the first element.
                                foreach (ConfigurationElement vdelem in appvdCol)
                                {
                                    // ExpandEnvironmentVariables turns
                                    // %SystemDrive%\inetpub\wwwroot into C:\inetpub\wwwroot when
                                    // SystemDrive is C:.
                                    string phypath = Environment.ExpandEnvironmentVariables(vdelem.Attributes["physicalPath"].Value.ToString());
                                    ret.Add(0, phypath);
                                    ret.Add(1, siteid);
                                    return ret;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception )
            {
                return null;
            }
            return null;
        }
        /// <summary>
        /// Index 0 is the full rules.cr path and index 1 the new text. A path that IsSiteRulesFile
        /// rejects is ignored, and any write error is swallowed, so the caller never learns whether
        /// the save happened.
        /// </summary>
        [ModuleServiceMethod(PassThrough = true)]
        public void SaveRulesFile(PropertyBag pbdata)
        {
            if (pbdata == null || 2 != pbdata.Count)
            {
                return ;
            }
            string phypath = (string)pbdata[0];
            string crulefile = (string)pbdata[1];
            if (!IsSiteRulesFile(phypath))
            {
                return ;
            }

                        try
            {
                // StreamWriter creates the file or truncates an existing one, so the whole file is
                // replaced by the new text.
                using (StreamWriter outfile = new StreamWriter(phypath))
                {
                    // Line feeds become CR LF; for example "a\nb" is written as "a\r\nb".
                    String crfilecontent = crulefile.Replace("\n", "\r\n");
                    outfile.Write(crfilecontent);
                }

            }
            catch (Exception )
            {
            }
         
        }

        /// <summary>
        /// Expects three entries: index 1 is the site name and index 2 a DialogResult. The result
        /// holds the rules.cr text at index 0 and its path at index 1. It is null on a wrong count,
        /// when no site matches, or on any error, including a file that is not there.
        /// </summary>
        [ModuleServiceMethod(PassThrough = true)]
        public PropertyBag GetRulesFile(PropertyBag pbdata)
        {
            PropertyBag ret = new PropertyBag();
            if (pbdata == null || 3 != pbdata.Count)
            {
                return null;
            }
            string site = (string)pbdata[1];
            DialogResult res = (DialogResult)pbdata[2];
            
            try
            {
                ServerManager serverManager = new ServerManager();
                Configuration config = serverManager.GetApplicationHostConfiguration();
                ConfigurationSection sitesSection = config.GetSection("system.applicationHost/sites");
                ConfigurationElementCollection sitesCollection = sitesSection.GetCollection();
                foreach (ConfigurationElement siteelem in sitesCollection)
                {
                    if (String.Compare(siteelem.GetAttributeValue("name").ToString(), site) == 0)
                    {
                        ConfigurationElementCollection siteappsCol = siteelem.GetCollection();
                        foreach (ConfigurationElement appelem in siteappsCol)
                        {
                            if (String.Compare(appelem.ElementTagName, "application", true) == 0)
                            {
                                ConfigurationElementCollection appvdCol = appelem.GetCollection();
                                foreach (ConfigurationElement vdelem in appvdCol)
                                {
                                    if (String.Compare(vdelem.ElementTagName, "virtualDirectory", true) == 0)
                                    {
                                        // This path is built from the configuration itself rather
                                        // than taken from the caller, so it is not passed through
                                        // IsSiteRulesFile.
                                        string phypath = Environment.ExpandEnvironmentVariables(vdelem.Attributes["physicalPath"].Value.ToString()) + "\\rules.cr";
                                        // Any answer other than Cancel overwrites the existing
                                        // rules.cr with the template before the file is read, so
                                        // the text returned is then the template and not earlier
                                        // edits.
                                        if(res != DialogResult.Cancel)
                                        {
                                            makerulesfile(phypath);
                                        }
                                        string contents;
                                        // With Cancel and no file on disk the reader throws, and
                                        // the catch turns that into a null result.
                                        using (StreamReader sr = new StreamReader(phypath))
                                        {
                                            contents = sr.ReadToEnd();
                                        }
                                        ret.Add(0, contents);
                                        ret.Add(1, phypath);

                                        
                                        return ret;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception )
            {
                return null;
            }
            return null;
        }


        [ModuleServiceMethod(PassThrough = true)]
        public void SaveConfigSettings(PropertyBag pbdata)
        {
            // Index 2 is the site id that names the registry subkey. Indexes 0 and 1 are read
            // directly from pbdata below.
            if (pbdata == null || 3 != pbdata.Count)
            {
                return ;
            }
            string siteid = (string)pbdata[2];
            
            try
            {
                // The site id is appended to the per-site key, so id 1 opens ...\Sites\1. If that
                // key does not exist, nothing at all is written.
                string sKeyName = "SOFTWARE\\Melvevio\\CacheRight\\Value\\Sites\\" + siteid;
                RegistryKey settingskey = Registry.LocalMachine.OpenSubKey(sKeyName, true);
                if (settingskey == null)
                {
                    return ;
                }
                // Both flags are stored as the strings "0" or "1". Index 0 equal to "True" stores
                // Disable "0", and anything else stores "1". Index 1 equal to "True" stores
                // override "1". The comparison is exact, so "true" counts as not set.
                settingskey.SetValue("Disable", (((string)pbdata[0] == "True") ? "0" : "1"));
                settingskey.SetValue("override",(((string)pbdata[1] == "True") ? "1" : "0"));
                settingskey.Close();
                RegistryKey estatekey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Melvevio\\CacheRight\\Value\\EKey", true);
                // Flips estate between 0 and 1 on each save and stores it as an integer. If the
                // value or key is missing the call throws, and the catch ends the method after the
                // site flags are already written but before the copy below.
                estatekey.SetValue("estate", (estatekey.GetValue("estate").ToString() == "1") ? 0 : 1);
                estatekey.Close();
                Melvevio.IIS7ConifgUitlRegistry.RegistryUtil util = new Melvevio.IIS7ConifgUitlRegistry.RegistryUtil();
                // Mirrors the whole Sites tree into the Wow6432Node branch, which 32-bit processes
                // see as their view of the same key; the copy's true or false result is not looked
                // at.
                util.CpyRegfolderFrmTo("SOFTWARE\\Melvevio\\CacheRight\\Value\\Sites\\", "SOFTWARE\\Wow6432Node\\Melvevio\\CacheRight\\Value\\Sites\\");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Expects two entries and reads only index 1, the site name, which is matched with ==. The
        /// result holds the Disable string at index 0 and the override string at index 1, or is
        /// null when anything is missing or fails.
        /// </summary>
        [ModuleServiceMethod(PassThrough = true)]
        public PropertyBag GetConfigSettings(PropertyBag pbdata)
        {
            PropertyBag ret = new PropertyBag();
            if (pbdata == null || 2 != pbdata.Count)
            {
                return null;
            }
            string site = (string)pbdata[1];
            
            // If no site matches, siteid stays null and the key below becomes the Sites key itself.
            string siteid = null;
            try
            {
                ServerManager serverManager = new ServerManager();
                Configuration config = serverManager.GetApplicationHostConfiguration();
                ConfigurationSection sitesSection = config.GetSection("system.applicationHost/sites");
                ConfigurationElementCollection sitesCollection = sitesSection.GetCollection();
                foreach (ConfigurationElement siteelem in sitesCollection)
                {
                    if (siteelem.GetAttributeValue("name").ToString() == site)
                    {
                        siteid = siteelem.GetAttributeValue("id").ToString();
                        break;
                    }
                }
            }
            catch (Exception )
            {
                return null;
            }
          
            try
            {
                string sKeyName = "SOFTWARE\\Melvevio\\CacheRight\\Value\\Sites\\" + siteid;
                RegistryKey settingskey = Registry.LocalMachine.OpenSubKey(sKeyName);
                if (settingskey == null)
                {
                    return null;
                }
                // A missing Disable or override value makes ToString throw, and the catch turns
                // that into null.
                string sdisable = (settingskey.GetValue("Disable").ToString());
                ret.Add(0, sdisable);
                string soverride = (settingskey.GetValue("override").ToString());
                ret.Add(1, soverride);
                settingskey.Close();
            }
            catch (Exception )
            {
                return null;
            }
            return ret;
        }
        /// <summary>
        /// Index 0 is a rules.cr path and index 1 a DialogResult; a non-Cancel answer resets the
        /// file from the template before the check, so the template is what gets checked. On
        /// success index 0 holds the error list SyntaxChecker filled. If the checker throws, index
        /// 0 is "Exception Occured" and indexes 1 and 2 carry the message and stack trace, so a
        /// caller tells the cases apart by the count or the marker.
        /// </summary>
        [ModuleServiceMethod(PassThrough = true)]
        public PropertyBag ValidateRules(PropertyBag pbdata)
        {
            string errlist = null;
            PropertyBag ret = new PropertyBag();
            if (pbdata == null || 2 != pbdata.Count)
            {
                return null;
            }
            string phypath = (string)pbdata[0];
            DialogResult res = (DialogResult)pbdata[1];
            if (!IsSiteRulesFile(phypath))
            {
                return null;
            }
            if(res != DialogResult.Cancel)
            {
                makerulesfile(phypath);
            }
            try
            {
                m_Syntaxlibrary = new Syntaxlibrary();
                m_Syntaxlibrary.SyntaxChecker(ref errlist, phypath);
            }
            catch (Exception ex)
            {
                ret.Add(0, "Exception Occured");
                ret.Add(1, ex.Message);
                ret.Add(2, ex.StackTrace);
                return ret;
            }
            ret.Add(0, errlist);
            return ret;
        }

        /// <summary>
        /// Gives the same result shape as ValidateRules, but its single entry is the rules text
        /// itself, so no file is read or written.
        /// </summary>
        [ModuleServiceMethod(PassThrough = true)]
        public PropertyBag ValidateRulesData(PropertyBag pbdata)
        {
            string errlist = null;
            PropertyBag ret = new PropertyBag();
            if (pbdata == null || 1 != pbdata.Count)
            {
                return null;
            }
            string crrulescontent = (string)pbdata[0];
          
            try
            {
                m_Syntaxlibrary = new Syntaxlibrary();
                m_Syntaxlibrary.SyntaxCheckerSource(ref errlist,crrulescontent);
            }
            catch (Exception ex)
            {
                ret.Add(0, "Exception Occured");
                ret.Add(1, ex.Message);
                ret.Add(2, ex.StackTrace);
                return ret;
            }
            ret.Add(0, errlist);
            return ret;
        }
        /// <summary>
        /// Uses index 1 as the site name and reaches the same virtual directory as GetRulesFile;
        /// index 0 of the result is a boxed bool saying whether rules.cr is there. A null result
        /// means no site matched or the configuration read failed, not that the file is missing.
        /// </summary>
        [ModuleServiceMethod(PassThrough = true)]
        public PropertyBag DoesRuleFileExists(PropertyBag pbdata)
        {
            PropertyBag ret = new PropertyBag();
            if (pbdata == null || 2 != pbdata.Count)
            {
                return null;
            }
            string site = (string)pbdata[1];
            try
            {
                ServerManager serverManager = new ServerManager();
                Configuration config = serverManager.GetApplicationHostConfiguration();
                ConfigurationSection sitesSection = config.GetSection("system.applicationHost/sites");
                ConfigurationElementCollection sitesCollection = sitesSection.GetCollection();
                foreach (ConfigurationElement siteelem in sitesCollection)
                {
                    if (String.Compare(siteelem.GetAttributeValue("name").ToString(), site) == 0)
                    {
                        ConfigurationElementCollection siteappsCol = siteelem.GetCollection();
                        foreach (ConfigurationElement appelem in siteappsCol)
                        {
                            if (String.Compare(appelem.ElementTagName, "application", true) == 0)
                            {
                                ConfigurationElementCollection appvdCol = appelem.GetCollection();
                                foreach (ConfigurationElement vdelem in appvdCol)
                                {
                                    if (String.Compare(vdelem.ElementTagName, "virtualDirectory", true) == 0)
                                    {
                                        string phypath = Environment.ExpandEnvironmentVariables(vdelem.Attributes["physicalPath"].Value.ToString()) + "\\rules.cr";
                                        bool fileexists = File.Exists(phypath);
                                        ret.Add(0, fileexists);
                                        return ret;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception )
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Writes the template to the index 0 path only when IsSiteRulesFile accepts it and index 1
        /// is not Cancel; otherwise nothing happens, and nothing is returned either way.
        /// </summary>
        [ModuleServiceMethod(PassThrough = true)]
        public void CreateRulesFile(PropertyBag pbdata)
        {
            if (pbdata == null || 2 != pbdata.Count)
            {
                return;
            }
            string filename = (string)pbdata[0];
            DialogResult res = (DialogResult)pbdata[1];
            if (!IsSiteRulesFile(filename))
            {
                return;
            }
            if(res != DialogResult.Cancel)
            {
                makerulesfile(filename);
            }
        }

        /// <summary>
        /// True only when path names rules.cr directly inside a virtual directory of some site,
        /// compared ignoring case. Example: with SystemDrive C: and physicalPath
        /// %SystemDrive%\inetpub\wwwroot, both C:\inetpub\wwwroot\rules.cr and
        /// C:\INETPUB\wwwroot\sub\..\rules.cr match, but C:\inetpub\wwwroot\other.cr does not. A
        /// null or empty path, a malformed path, or a configuration error gives false.
        /// </summary>
        private static bool IsSiteRulesFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            try
            {
                // GetFullPath resolves . and .. segments on both sides so absolute paths are
                // compared; a relative path is resolved against the process's current directory.
                string fullpath = Path.GetFullPath(path);
                ServerManager serverManager = new ServerManager();
                Configuration config = serverManager.GetApplicationHostConfiguration();
                ConfigurationSection sitesSection = config.GetSection("system.applicationHost/sites");
                foreach (ConfigurationElement siteelem in sitesSection.GetCollection())
                {
                    // Unlike the lookup methods, every site, application and virtual directory is
                    // checked, not just the first.
                    foreach (ConfigurationElement appelem in siteelem.GetCollection())
                    {
                        if (String.Compare(appelem.ElementTagName, "application", true) != 0)
                            continue;
                        foreach (ConfigurationElement vdelem in appelem.GetCollection())
                        {
                            string vdpath = Environment.ExpandEnvironmentVariables(vdelem.Attributes["physicalPath"].Value.ToString());
                            // Path.Combine adds a separator only when vdpath lacks one, so folders
                            // configured with or without a trailing backslash give the same
                            // result.
                            string rulespath = Path.GetFullPath(Path.Combine(vdpath, "rules.cr"));
                            if (String.Equals(fullpath, rulespath, StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                    }
                }
            }
            catch (Exception )
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Overwrites rulespath with the installed sample rules.cr from the ProgFiles folder when it
        /// exists, or otherwise with a built-in commented template. If the product's Value key is
        /// missing, nothing is written.
        /// </summary>
        public void makerulesfile(string rulespath)
        {
            string template;
            // Cleared when the sample is copied or the Value key is absent. It stays set when
            // ProgFiles is empty or names a folder without rules.cr.
            bool usebuiltin = true;
            RegistryKey valuekey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Melvevio\\CacheRight\\Value");
            if (valuekey != null)
            {
                // If ProgFiles is missing, templatepath is null and the Length check throws out of
                // this method, which has no catch of its own.
                string templatepath = (string)valuekey.GetValue("ProgFiles");
                if (templatepath.Length > 0)
                {
                    // Ensures exactly one separator, so C:\Program Files\CacheRight becomes
                    // C:\Program Files\CacheRight\rules.cr.
                    if (templatepath[templatepath.Length - 1] != '\\')
                        templatepath = templatepath + "\\";
                    templatepath = templatepath + "rules.cr";
                    if (File.Exists(templatepath))
                    {
                        System.IO.StreamReader objstream1 = new System.IO.StreamReader(templatepath);
                        template = objstream1.ReadToEnd();
                        objstream1.Close();
                        System.IO.StreamWriter objstream = new System.IO.StreamWriter(rulespath);
                        objstream.Write(template);
                        objstream.Close();
                        usebuiltin = false;
                    }
                }
            }
            else
            {
                usebuiltin = false;
            }

            if (usebuiltin)
            {
                System.IO.StreamWriter objstream = new System.IO.StreamWriter(rulespath);
                // The whole built-in text sits inside one pair of curly braces, which by its own
                // description makes it a comment holding no active rules.
                objstream.Write("{ This is a CacheRight rules file (rules.cr).   It contains the CacheRight rules for a single Web site.  Comments (like this one) can occur anywhere in it, as long as they are placed inside curly braces.  \r\n" +
"CacheRight rules determine the cache control headers that will be sent with a given response.  If more than one CacheRight rule applies to a response, then the most specific rule takes precedence.  " +
"Here are examples of each of the four different CacheRight rule types, from most specific to least specific:\r\n\r\n\r\n1. BlockByPath rules prevent CacheRight from doing anything to certain URLs:\r\n\r\n" +
"\tBlockByPath /images/tempimages/* : \r\n\r\n\r\n2. ExpiresByPath rules set the cache control headers for certain URLs:\r\n\r\n\tExpiresByPath /images/* : 2 months after access private\r\n\r\n\r\n3. ExpiresByType set the cache control headers for responses of a certain MIME type:\r\n\r\n" +
"\tExpiresByType image/jpeg : 14 days after access public\r\n\r\n\r\n4. The ExpiresDefault rule (one per rules.cr file) is applied when no other rules apply:\r\n\r\n\tExpiresDefault : immediately public\r\n\r\n\r\n" +
"For many more examples, as well as a detailed explanation of how CacheRight rules work, see the sample rules.cr file in the CacheRight installation directory, or online at www.vendor.example/cacheright." +
"  Always validate any changes to your rule.cr file, and remember to reload the file by clicking Apply in the CacheRight user interface, or else by making a request to any file with the ?cr_reset query parameter. }");
              objstream.Close();
            }
           
        }
   
    }
}
