/*
 * Lists the installed Windows features by running Get-WindowsFeature in a PowerShell runspace.
 * GetObject creates one shared instance on its first call and returns it afterwards. GetFeatures
 * opens a fresh runspace on each call and closes it whether or not the call succeeds.
 */
namespace ZalteTra
{
    using System;
    using System.Collections.ObjectModel;
    using System.Management.Automation;
    using System.Management.Automation.Runspaces;

    // The installed Windows features, read through the ServerManager module
    public class WindowFeatureManager
    {
        private static WindowFeatureManager s_object = null;

        public static WindowFeatureManager GetObject()
        {
            if (s_object == null)
            {
                s_object = new WindowFeatureManager();
            }
            return s_object;
        }

        public ItemCollection GetFeatures()
        {
            ItemCollection features = new ItemCollection();
            Runspace runspace = null;
            try
            {
                InitialSessionState iss = InitialSessionState.CreateDefault();
                // Get-WindowsFeature comes from this module, so the module is imported into the
                // session state before the runspace opens.
                iss.ImportPSModule(new string[] { "ServerManager" });
                runspace = RunspaceFactory.CreateRunspace(iss);
                runspace.Open();

                Pipeline pipeLine = runspace.CreatePipeline();
                pipeLine.Commands.Add(new Command("Get-WindowsFeature"));
                Collection<PSObject> results = pipeLine.Invoke();

                foreach (PSObject result in results)
                {
                    // Features that are not installed are dropped. The cast requires Installed to
                    // hold a boolean, and anything else throws into the catch below.
                    if ((bool)result.Properties["Installed"].Value)
                    {
                        // The cmdlet's Name and Id become the item's name and id, with Id turned
                        // into its string form.
                        features.Add(new WindowsFeature(result.Properties["Name"].Value.ToString(),
                                                        result.Properties["Id"].Value.ToString()));
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including a missing module or property, is rethrown as a plain
                // Exception. It carries only the original message text, prefixed with the method
                // name.
                throw new Exception("WindowFeatureManager::GetFeatures: " + e.Message);
            }
            finally
            {
                if (runspace != null)
                {
                    // Closing in finally releases the runspace on failure as well as on success.
                    runspace.Close();
                }
            }
            return features;
        }
    }

    public class WindowsFeature : ItemBase
    {
        /// <summary>
        /// Features are ItemBase items of type WND_FEATURE, so they fit in an ItemCollection.
        /// </summary>
        public WindowsFeature(string strName, string strId) : base(EType.WND_FEATURE, strName, strId)
        {
        }
    }
}
