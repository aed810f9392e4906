/*
 * Client half of the activation service: each method forwards to the server module through
 * ModuleServiceProxy.Invoke, using its own name as the method name and wrapping any PropertyBag
 * argument in an object array.
 */
namespace ZenviLio
{
    using Microsoft.Web.Management;
    using Microsoft.Web.Management.Server;
    using Microsoft.Web.Management.Client;
    
    

    public class P80ActManagerClientProxy : ModuleServiceProxy
    {
        public void Initalize(PropertyBag Initdata)
        {
            Invoke("Initalize", new object[]{Initdata});
        }

        public PropertyBag IsActivatedState()
        {
            // Status queries send an empty argument array; the server returns a PropertyBag whose
            // slots P80ActManagerClientPage reads by index.
            return (PropertyBag)Invoke("IsActivatedState", new object[]{});
        }

        public PropertyBag IsExpired()
        {
            return (PropertyBag)Invoke("IsExpired", new object[] { });
        }
        
        public PropertyBag IsValidLic(PropertyBag licensedata)
        {
            return (PropertyBag)Invoke("IsValidLic", new object[]{licensedata});
        }

        public void Activate(PropertyBag licensedata)
        {
            Invoke("Activate", new object[] { licensedata });
        }

        public PropertyBag GetActStatus()
        {
            return (PropertyBag)Invoke("GetActStatus", new object[] { });
        }

        public void SaveActData()
        {
            Invoke("SaveActData", new object[] { });
        }
    }
}
