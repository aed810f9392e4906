/*
 * Client-side calls for the CacheRight rules and settings, added on top of the activation calls
 * inherited from P80ActManagerClientProxy, so one proxy serves both. Each method packs its single
 * PropertyBag into an argument array and passes it to Invoke under a method name, so the server
 * module needs a method with that exact name.
 */
using ZenviLio;
using Microsoft.Web.Management;
using Microsoft.Web.Management.Server;
using Microsoft.Web.Management.Client;

namespace CacheRightClient
{
    //Client Service
    class CacheRightClientProxy : P80ActManagerClientProxy
    {
        public PropertyBag GetSiteInfo(PropertyBag pbdata)
        {
            // The result is cast to PropertyBag, so a non-null result of any other type throws
            // InvalidCastException here.
            return (PropertyBag)Invoke("GetSiteInfo", new object[] { pbdata });
        }

        public PropertyBag GetRulesFile(PropertyBag pbdata)
        {
            return (PropertyBag)Invoke("GetRulesFile", new object[] { pbdata });
        }

        public PropertyBag GetConfigSettings(PropertyBag pbdata)
        {
            return (PropertyBag)Invoke("GetConfigSettings", new object[] { pbdata });
        }

        /// <summary>
        /// Void wrappers discard whatever Invoke returns, so the outcome of the save is not passed
        /// back to the caller.
        /// </summary>
        public void SaveConfigSettings(PropertyBag pbdata)
        {
            Invoke("SaveConfigSettings", new object[] { pbdata });
        }

        public void SaveRulesFile(PropertyBag pbdata)
        {
            Invoke("SaveRulesFile", new object[] { pbdata });
        }

        public PropertyBag ValidateRules(PropertyBag pbdata)
        {
            return (PropertyBag)Invoke("ValidateRules", new object[] { pbdata });
        }

        public PropertyBag ValidateRulesData(PropertyBag pdata)
        {
            return (PropertyBag)Invoke("ValidateRulesData", new object[] { pdata });
        }

        public PropertyBag DoesRuleFileExists(PropertyBag pbdata)
        {
            return (PropertyBag)Invoke("DoesRuleFileExists", new object[] { pbdata });
        }

        public void CreateRulesFile(PropertyBag pbdata)
        {
            Invoke("CreateRulesFile", new object[] { pbdata });
        }

    }
}
