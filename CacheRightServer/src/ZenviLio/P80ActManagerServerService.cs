using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Web.Management.Server;
using Microsoft.Win32;

namespace ZenviLio
{
    /// <summary>
    /// Server side of P80ActManagerClientProxy: the trial, the licence key's shape, and activation
    /// with the vendor's licence server. The host may make a new service object for each call, so
    /// whatever must outlive one call is static.
    /// </summary>
    public class P80ActManagerServerService : ModuleService
    {
        //Activation result codes, as in P80ActManagerClientPage.GDefines
        const int DEF_ACT_SUCCESS = 0x0;
        const int DEF_ACT_GETHTTP_FAIL = 0xF001;
        const int DEF_ACT_OPENREQ_FAIL = 0xF002;
        const int DEF_ACT_ADDHEADERS_FAIL = 0xF003;
        const int DEF_ACT_SENDREQ_FAIL = 0xF004;
        const int DEF_ACT_GENERALREQ_FAIL = 0xF005;
        const int DEF_ACT_READDATA_FAIL = 0xF006;
        const int DEF_ACT_ENDREQ_FAIL = 0xF007;

        const int TRIAL_DAYS = 30;
        // Used when the product's key names no ActivationAddress.
        const string DEF_ACT_ADDRESS = "https://www.vendor.example/activate";

        // Product key under HKEY_LOCAL_MACHINE, product code, version and title.
        static string m_path, m_code, m_version, m_title;
        // The last activation request, the licence server's answer and the result code.
        static string m_email, m_key, m_answer;
        static int m_actcode = DEF_ACT_GENERALREQ_FAIL;
        static readonly AutoResetEvent m_actdone = new AutoResetEvent(false);

        [ModuleServiceMethod(PassThrough = true)]
        public void Initalize(PropertyBag Initdata)
        {
            m_path = (string)Initdata[0];
            m_code = (string)Initdata[1];
            m_version = (string)Initdata[2];
            m_title = (string)Initdata[3];
        }

        [ModuleServiceMethod(PassThrough = true)]
        public PropertyBag IsActivatedState()
        {
            PropertyBag ret = new PropertyBag();
            ret.Add(0, ReadValue("ActKey") != null);
            return ret;
        }

        /// <summary>
        /// [0] true while the trial runs, [1] the days left of it, counted from the InstallDate that
        /// the installer leaves under the product's key.
        /// </summary>
        [ModuleServiceMethod(PassThrough = true)]
        public PropertyBag IsExpired()
        {
            PropertyBag ret = new PropertyBag();
            int daysleft = 0;
            DateTime installed;
            object value = ReadValue("InstallDate");
            if (value != null && DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out installed))
            {
                daysleft = Math.Max(0, TRIAL_DAYS - (DateTime.Today - installed.Date).Days);
            }
            ret.Add(0, daysleft > 0);
            ret.Add(1, daysleft);
            return ret;
        }

        /// <summary>Checks the key's shape only: 20 letters or digits.</summary>
        [ModuleServiceMethod(PassThrough = true)]
        public PropertyBag IsValidLic(PropertyBag licensedata)
        {
            PropertyBag ret = new PropertyBag();
            ret.Add(0, Regex.IsMatch((string)licensedata[0], "^[A-Za-z0-9]{20}$"));
            return ret;
        }

        /// <summary>licensedata: [0] e-mail, [1] licence key.</summary>
        [ModuleServiceMethod(PassThrough = true)]
        public void Activate(PropertyBag licensedata)
        {
            m_email = (string)licensedata[0];
            m_key = (string)licensedata[1];
            m_answer = null;
            m_actcode = SendRequest();
            m_actdone.Set();
        }

        /// <summary>
        /// Waits a bounded time for an Activate to finish, then gives [0] e-mail, [1] key, [2] the
        /// result code and [3] the licence server's answer.
        /// </summary>
        [ModuleServiceMethod(PassThrough = true)]
        public PropertyBag GetActStatus()
        {
            m_actdone.WaitOne(60000);
            PropertyBag ret = new PropertyBag();
            ret.Add(0, m_email);
            ret.Add(1, m_key);
            ret.Add(2, m_actcode);
            ret.Add(3, m_answer);
            return ret;
        }

        /// <summary>Keeps the data of the last activation under the product's key, if it succeeded.</summary>
        [ModuleServiceMethod(PassThrough = true)]
        public void SaveActData()
        {
            if (m_actcode != DEF_ACT_SUCCESS)
            {
                return;
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(m_path))
            {
                key.SetValue("ActEmail", m_email);
                key.SetValue("ActKey", m_key);
            }
        }

        static object ReadValue(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(m_path))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        /// <summary>
        /// Posts the request to the licence server, whose answer is its result code: 0 when the
        /// product is activated. A step that fails gives that step's code.
        /// </summary>
        static int SendRequest()
        {
            HttpWebRequest request;
            byte[] body;
            try
            {
                object address = ReadValue("ActivationAddress");
                request = (HttpWebRequest)WebRequest.Create(address == null ? DEF_ACT_ADDRESS : address.ToString());
            }
            catch (Exception)
            {
                return DEF_ACT_GETHTTP_FAIL;
            }
            try
            {
                body = Encoding.UTF8.GetBytes("product=" + Uri.EscapeDataString(m_code) + "&version=" + Uri.EscapeDataString(m_version) +
                                              "&email=" + Uri.EscapeDataString(m_email) + "&key=" + Uri.EscapeDataString(m_key));
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = body.Length;
                request.Timeout = 30000;
            }
            catch (Exception)
            {
                return DEF_ACT_ADDHEADERS_FAIL;
            }
            Stream stream;
            try
            {
                stream = request.GetRequestStream();
            }
            catch (Exception)
            {
                return DEF_ACT_OPENREQ_FAIL;
            }
            try
            {
                using (stream)
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            catch (Exception)
            {
                return DEF_ACT_SENDREQ_FAIL;
            }
            WebResponse response;
            try
            {
                response = request.GetResponse();
            }
            catch (Exception)
            {
                return DEF_ACT_GENERALREQ_FAIL;
            }
            try
            {
                m_answer = new StreamReader(response.GetResponseStream()).ReadToEnd().Trim();
            }
            catch (Exception)
            {
                return DEF_ACT_READDATA_FAIL;
            }
            try
            {
                response.Close();
            }
            catch (Exception)
            {
                return DEF_ACT_ENDREQ_FAIL;
            }
            int code;
            return int.TryParse(m_answer, out code) ? code : DEF_ACT_READDATA_FAIL;
        }
    }
}
