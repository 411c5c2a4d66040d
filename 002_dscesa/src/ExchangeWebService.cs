/*
 * Wraps an Exchange Web Services client that reads a mailbox's folder tree and, optionally, the
 * items in each folder into a local tree of Folder and item objects. One shared instance is built
 * on first use. Its constructor picks the EWS schema version, makes sure the configured AD account
 * exists and has the needed rights, checks required Windows features, and sets credentials, URL
 * and timeout. GetItems resolves the mailbox and binds its message root through GetSubItems.
 * GetFolders then walks the subfolders, and GetImapItems pages through each folder's items with a
 * date filter from BuildSearchFilter. Some failures trigger one retry, after granting mailbox
 * permission or raising the timeout.
 */
using System;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using System.Collections.Generic;
using Ews = Microsoft.Exchange.WebServices.Data;

namespace ZalteTra
{
    /// <summary>
    /// Process-wide EWS client; the single ExchangeService in m_service is shared by every query
    /// method, so a timeout change made by one call affects all later calls.
    /// </summary>
    class ExchangeWebService
    {
        /// <summary>
        /// Baseline timeout in milliseconds. It is the floor for the startup timeout and the retry
        /// timeout in GetItems.
        /// </summary>
        public const int iDefaultTimeOut = 100000;
        /// <summary>
        /// Page size used for both folder and item paging; larger results are fetched by advancing
        /// the view offset in steps of this size.
        /// </summary>
        private const int nPageSize = 1000;

        private ExchangeService m_service;
        /// <summary>
        /// Set once the mailbox has been enabled in Initialize, so a later run of Initialize skips
        /// the shell call.
        /// </summary>
        private bool m_bIsEnable;
        /// <summary>
        /// Becomes true once the TimeOut setter has actually raised the service timeout. Initialize
        /// then leaves the timeout alone.
        /// </summary>
        private bool m_bIsChangedTimeOut;

        /// <summary>
        /// Holds the service's timeout in milliseconds as read during Initialize.
        /// </summary>
        public static int iEWSTimeout = iDefaultTimeOut; // Default EWS timeout

        /// <summary>
        /// The shared instance. It stays null if construction throws, so the next GetObject call
        /// tries again.
        /// </summary>
        private static ExchangeWebService s_EWS = null;

                
        /// <summary>
        /// Creates the instance on first call, which runs the full Initialize sequence, and returns
        /// the same object afterwards.
        /// </summary>
        public static ExchangeWebService GetObject()
        {
            if (s_EWS == null)
                s_EWS = new ExchangeWebService();

            return s_EWS;
        }
               
        /// <summary>
        /// Constructor
        /// </summary>
        protected ExchangeWebService()
        {
            m_service = null;
            // Initialize must run before any query, because every other method dereferences
            // m_service.
            Initialize();
        }

        /// <summary>
        /// Order matters: m_service must exist before its credentials, URL and timeout are set. The
        /// AD account is created, and given rights, before the service is told to log in as it. Any
        /// failure is rethrown as a plain Exception prefixed with the method name, so callers lose
        /// the original exception type.
        /// </summary>
        protected void Initialize()
        {
            SbcEsTrace.WriteTrace("ExchangeWebService::Initialize: Exchange Web Service (EWS) API");

            // Get the current server
            ExchangeServer exSrv = ServerManager.GetServer();
            SbcEsTrace.WriteTrace("ExchangeWebService::Initialize: Get exchange server object");

            // Set the current exchange version in use
            ExchangeVersion ver = ExchangeVersion.Exchange2007_SP1;
            // Any server version not matched below keeps the Exchange2007_SP1 schema chosen above.
            if (exSrv.GetVersion() == ExchangeServer.Version.Exchange2007_SP1)
            {
                SbcEsTrace.WriteTrace("ExchangeWebService::Initialize: Initialized MS Exchange 2007 SP1");
                ver = ExchangeVersion.Exchange2007_SP1;
            }
            else if (exSrv.GetVersion() == ExchangeServer.Version.Exchange2010)
            {
                SbcEsTrace.WriteTrace("ExchangeWebService::Initialize: Initialized MS Exchange 2010");
                ver = ExchangeVersion.Exchange2010;
            }
            else if (exSrv.GetVersion() == ExchangeServer.Version.Exchange2013)
            {
                SbcEsTrace.WriteTrace("ExchangeWebService::Initialize: Initialized MS Exchange 2013");
                ver = ExchangeVersion.Exchange2013;
            }
              
            // The requested version decides which folder properties are asked for later:
            // Exchange2013 adds WellKnownFolderName in GetSubItems, GetFolders and
            // AdaptWellKnownFolder13.
            m_service = new ExchangeService(ver);
            
            // The certificate callback is assigned to the static ServicePointManager, so it
            // applies to every HTTPS connection in the process. It is added only when no callback
            // is already registered, so an existing handler is not chained.
            try
			{                
                // Set call back, if only there is no callback previously set
                if (System.Net.ServicePointManager.ServerCertificateValidationCallback == null)
				    System.Net.ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(ExchangeServerManager.CertificateValidationCallBack);

                SbcEsTrace.WriteTrace("ExchangeWebService::Initialize: Get configuration set");
                IEsConfiguration esConfig = ExchangeServerManager.GetConfiguration();
                
                // The same configured account is used for AD validation, for mailbox permissions
                // and as the EWS login further down.
                ADUser esUser = new ADUser(esConfig.User, esConfig.SAMAccount);
				
                SbcEsTrace.WriteTrace("ExchangeWebService::Initialize: Create Exchange Management Shell object");
				ExchangeManagementShell shell = ExchangeManagementShell.Create(true);
                
                // Check if the configured user is available in the AD
                SbcEsTrace.WriteTrace("ExchangeWebService::Initialize: Validating the sesam user [{0}]", esConfig.SAMAccount);
                // A missing account is created with the group that matches the schema version,
                // then given full access through GrantSEPUserFullPermissionToAllMailboxes. An
                // existing account is left as it is.
                if (!esUser.Validate())
                {
                    SbcEsTrace.WriteTrace("The AD user [{0}] is not available in the domain", esConfig.SAMAccount); 
                    
                    // If not available create the user
                    if (ver == ExchangeVersion.Exchange2007_SP1)
                        esUser.Create(esConfig.Password, (int)ADUser.Members.Exchange_Organization_Administrators);
                    else
                        esUser.Create(esConfig.Password, (int)ADUser.Members.Organization_Management);
                    
                    GrantSEPUserFullPermissionToAllMailboxes();
                }

                // These feature checks run only when the shell reports a product major version
                // above 8. A missing feature stops initialization with a
                // WindowsFeatureMissingException, which the catch below wraps.
                if (shell.GetVersion().iProductMajor > 8) 
                {
                    // Check windows features which are required by the web service api
                    WindowFeatureManager wfm = WindowFeatureManager.GetObject();
                    if (wfm.GetFeatures().FindById("47") == null)
                        throw new WindowsFeatureMissingException("The Windows feature [RPC over HTTP proxy] is not installed. Please install it and try again");

                    // Check windows features which are required by exchange 2010 
                    // Additional windowsfeature in Exchange 2010 for versions >= Windows Server 2008 R2
                    if ((System.Environment.OSVersion.Version >= new Version(6, 1)) && 
                            wfm.GetFeatures().FindById("321") == null) 
                    {
                        throw new WindowsFeatureMissingException("The Windows feature [WinRM IIS Ext] is not installed. Please install it and try again");
                    }
                }

                // Enable the mailbox for EAS and POP3
                if ((shell.GetVersion().iProductMajor == 15) && (shell.GetVersion().iBuildMajor >= 620) && (m_bIsEnable == false))
                {
                    // Runs only for product major 15 with build major 620 or higher, and only once
                    // per instance, because of m_bIsEnable.
                    shell.EnableMailbox(esConfig.SAMAccount);
                    m_bIsEnable = true;
                }

                SbcEsTrace.WriteTrace("ExchangeWebService::Initialize: Set credentials for EWS");
				// The configured Domain is used here as the credential domain, and GetItems also
				// uses it as the e-mail domain.
				m_service.Credentials = new WebCredentials(esConfig.SAMAccount, esConfig.Password, esConfig.Domain);
                
                SbcEsTrace.WriteTrace(string.Format("ExchangeWebService::Initialize: Set URI for EWS - [{0}]", esConfig.Url));
				m_service.Url = new Uri(esConfig.Url);
			    
                // The timeout becomes the largest of the service default, iDefaultTimeOut and the
                // ini value, all compared as milliseconds. It is divided by 1000 because the
                // TimeOut setter takes seconds. Example: with values 100000, 100000 and 300000 the
                // setter gets 300 and stores 300000 ms. Integer division drops any remainder, so
                // 100500 becomes 100 and the timeout stays unchanged.
                iEWSTimeout = m_service.Timeout;
                if (m_bIsChangedTimeOut == false)
                    TimeOut = new int[] { iEWSTimeout, iDefaultTimeOut, IniFileManager.GetTimeout() }.Max() / 1000;

                SbcEsTrace.WriteTrace("ExchangeWebService::Initialize: Time out of the EWS [{0}]", m_service.Timeout);
				TimeZoneInfo tm = m_service.TimeZone;
			}
			catch (Exception ex)
			{
                throw new System.Exception("ExchangeWebService::Initialize: " + ex.Message);
			}
		}

        public void SendMessage(string strTo, string strSubject, string strBody)
        {
        }
        /// <summary>
        /// Gets or set the time out of the EWS
        /// Paramater: Timeout in seconds (defing as value * 1000 in milliseconds in the ews managed api)
        /// </summary>
        public int TimeOut
        {
            // Returns milliseconds, while the setter takes seconds.
            get { return m_service.Timeout; }
            set 
            {
                // The timeout is only ever raised. A value whose millisecond form is not larger
                // than the current timeout is ignored, and the flag stays false.
                int iTimeOut = value * 1000;
                if (m_service.Timeout < iTimeOut)
                {
                    m_service.Timeout = iTimeOut;
                    m_bIsChangedTimeOut = true;
                }
            }
        }
                
		/// <summary>
		/// Starts from the public folders root with no date limits and includes items, so the whole
		/// public tree is read. The FolderView built here is not passed on; GetFolders builds its
		/// own view.
		/// </summary>
		public ItemCollection GetPublicFolders()
		{
            ItemCollection pFolders = new ItemCollection();

			try
			{
                ViewBase baseView = new FolderView(nPageSize);
                baseView.PropertySet = new PropertySet(BasePropertySet.IdOnly, new PropertyDefinitionBase[] { FolderSchema.DisplayName });
				
				FolderId srcFolder = new FolderId(WellKnownFolderName.PublicFoldersRoot);
                ItemCollection pf = this.GetSubItems(srcFolder, DateTime.MinValue, DateTime.MaxValue, false);
                
                if (pf != null)
                    pFolders.Concat(pf);
			}
			catch (Exception e)
			{
				string strError = string.Format("Type - [{0}]. Error: [{1}]", e.GetType().ToString(), e.Message);
				throw new System.Exception("ExchangeWebService::GetPublicFolders: " + strError);
			}
            
            return pFolders;
		}
        /// <summary>
        /// Get items from the defined mailbox.
        /// </summary>
        /// <param name="strMailbox"> Mail box (e. g. : "test@contoso.com")</param>
        /// <returns></returns>
        public ItemCollection GetItems(string strMailbox, bool bOnlyFolders = false)
		{
            // DateTime.MinValue and MaxValue make the date filter cover every item except those
            // stamped at exactly these bounds, since both comparisons are strict.
            return GetItems(strMailbox, DateTime.MinValue, DateTime.MaxValue, bOnlyFolders);
		}

        /// <summary>
        /// Get items from the defined mailbox.
        /// If no param for <dtFilterGreater> or <dtFilterLess> are defined all items within the timespan are filtered.
        /// </summary>
        /// <param name="strMailbox"> Mail box (e. g. : "test@contoso.com")</param>
        /// <param name="dtFilterGreater"> Filter all items less than the defined timespan</param>
        /// <param name="dtFilterLess"> Filter all items greater than the defined timespan</param>
        /// <returns></returns>
        public ItemCollection GetItems(string strMailbox, DateTime dtFilterGreater, DateTime dtFilterLess, bool bOnlyFolders = false)
		{
            // Resolves the mailbox address, then reads its message folder root tree. A
            // ServiceResponseException on the first read causes one retry after granting the
            // configured account full access to the mailbox. A ServiceRequestException causes one
            // retry with a larger timeout. A failure on the retry reaches the outer catches
            // unretried.
            ItemCollection msgs = new ItemCollection();
            
            try
			{
                SbcEsTrace.WriteTrace("ExchangeWebService::GetItems: Get items of the mailbox - [{0}]", strMailbox);
                
                // An address without '@' is completed with the configured domain. For example,
                // "jdoe" becomes "jdoe@" followed by esConfig.Domain. An address with '@' is used
                // as given.
                if (strMailbox.Split('@').Length < 2)
                {
                    IEsConfiguration esConfig = ExchangeServerManager.GetConfiguration();
                    SbcEsTrace.WriteTrace("ExchangeWebService::GetItems: Set the STMP address by using <domain> parameter - {0}",esConfig.Domain);
                    // Set the email domain part to the given user - [user@domain]
                    strMailbox = string.Format("{0}@{1}",strMailbox, esConfig.Domain);
                }

                // Built after the address is completed, so a permission grant in the retry path
                // targets the full address.
                Mailbox mbxUser = new Mailbox(strMailbox);
				
                SbcEsTrace.WriteTrace("ExchangeWebService::GetItems: Get the root item id");
				FolderId srcFolder = new FolderId(WellKnownFolderName.MsgFolderRoot, new Ews.Mailbox(strMailbox));

                SbcEsTrace.WriteTrace("ExchangeWebService::GetItems: Get sub-items of the root");
                ItemCollection subItem = null;
				try
				{
                    subItem = this.GetSubItems(srcFolder, dtFilterGreater, dtFilterLess, bOnlyFolders);
				}
				catch (ServiceResponseException ex)
				{
                    // Assumes the exception carries a Response object, because ToString is called
                    // on it directly.
                    string strTrace = string.Format("Exception: [ServiceResponseException]. Message: [{0}]. Responce: [{1}]", ex.Message, ex.Response.ToString());
                    SbcEsTrace.WriteTrace("ExchangeWebService::GetItems: " + strTrace);
                    GrantSEPUserFullPermissionToMailbox(mbxUser);

                    SbcEsTrace.WriteTrace("ExchangeWebService::GetItems: Try again to get sub-items");
                    subItem = this.GetSubItems(srcFolder, dtFilterGreater, dtFilterLess, bOnlyFolders);
				}
				catch (ServiceRequestException ex)
				{
                    SbcEsTrace.WriteTrace("ExchangeWebService::GetItems: Exception: [ServiceRequestException]. Message: " + ex.Message);

                    // Retry timeout rule: a current timeout of 100000 ms or less is set to exactly
                    // 100000. A larger one is multiplied by ten, so 300000 becomes 3000000. The
                    // new value stays on the shared service for all later calls.
                    int iDesiredTimeOut = iDefaultTimeOut;
                    if (m_service.Timeout > iDesiredTimeOut)
                        iDesiredTimeOut = m_service.Timeout * 10;
                        
                    SbcEsTrace.WriteTrace("ExchangeWebService::GetItems: Set timeout of the EWS up to: {0}",iDesiredTimeOut);
                    m_service.Timeout = iDesiredTimeOut;

                    SbcEsTrace.WriteTrace("ExchangeWebService::GetItems: Try again to get sub-items");
                    subItem = this.GetSubItems(srcFolder, dtFilterGreater, dtFilterLess, bOnlyFolders);
				}

                // subItem holds a single root Folder whose subtree carries the results.
                if (subItem != null)
                    msgs.Concat(subItem);
			}
			catch (ServiceResponseException e)
            {
                // GetHRForException returns an int; the cast to uint lets the {1:X} format print
                // negative HRESULTs as eight hex digits instead of a minus sign.
                uint hResult = (uint)System.Runtime.InteropServices.Marshal.GetHRForException(e);
                string errordetail = string.Format("Type - [{0}]. HResult: [0x{1:X}]. Error: [{2}]. Responce: [{3}]", e.GetType().ToString(), hResult, e.Message, e.Response.ToString());
                throw new System.Exception("ExchangeWebService::GetItems: " + errordetail);
            }
            catch (Exception e)
            {
                uint hResult = (uint)System.Runtime.InteropServices.Marshal.GetHRForException(e);
                string errordetail = string.Format("Type - [{0}]. HResult: [0x{1:X}]. Error: [{2}]", e.GetType().ToString(), hResult, e.Message);
                throw new System.Exception("ExchangeWebService::GetItems: " + errordetail);
            }

            return msgs;
        }        

        /// <summary>
        /// Get sub items (SubFolders, Document and Messages) of the passed Folder Id object
        /// </summary>
        /// <param name="idFolder"></param>
        protected ItemCollection GetSubItems(FolderId idFolder, DateTime dtFilterGreater, DateTime dtFilterLess, bool bOnlyFolders)
        {
            SbcEsTrace.WriteTrace("ExchangeWebService::GetItems: Bind to folder object ...");
            // DisplayName, ChildFolderCount and TotalCount are loaded because GetFolders and
            // GetImapItems read them to skip empty folders. WellKnownFolderName is added only for
            // the Exchange2013 schema, which AdaptWellKnownFolder13 needs.
            PropertySet psExch2010Or2013 = new PropertySet(FolderSchema.DisplayName, FolderSchema.ChildFolderCount, FolderSchema.TotalCount);
            if (m_service.RequestedServerVersion == ExchangeVersion.Exchange2013)
                psExch2010Or2013.Add(FolderSchema.WellKnownFolderName);

            // Bind issues a request, so an access or connection failure surfaces here. GetItems
            // catches it there to retry.
            Ews.Folder folScr = Ews.Folder.Bind(m_service, idFolder, psExch2010Or2013);
            
            SbcEsTrace.WriteTrace("ExchangeWebService::GetItems: Get folders, sub-folders and emails ...");
            return GetFolders(folScr, dtFilterGreater, dtFilterLess, bOnlyFolders);
        }
        
        /// <summary>
        /// Walks the folder tree depth-first without recursion. Two stacks are pushed and popped in
        /// step, so each EWS folder comes off together with the local Folder node built for it.
        /// That node becomes the parent for its children and its items. Returns a collection
        /// holding only the root node.
        /// </summary>
        protected ItemCollection GetFolders(Ews.Folder srcFolder, DateTime dtFilterGreater, DateTime dtFilterLess, bool bOnlyFolders)
		{
            SbcEsTrace.WriteTrace("ExchangeWebService::GetFolders: Prepare to retrieving items");
			
            FindFoldersResults frSubFolders = null;
            Stack<Ews.Folder> stckFolders = new Stack<Ews.Folder>();
            Stack<Folder> stckParents = new Stack<Folder>();

            FolderView subFoldView = new FolderView(nPageSize);
            // Tell the service just to work on these properties (make it a little more efficient)
            PropertySet psExch2010Or2013 = new PropertySet(FolderSchema.DisplayName, FolderSchema.ChildFolderCount, FolderSchema.TotalCount);
            if (m_service.RequestedServerVersion == ExchangeVersion.Exchange2013)
                psExch2010Or2013.Add(FolderSchema.WellKnownFolderName);
            subFoldView.PropertySet = psExch2010Or2013;
            
            ItemCollection folders = new ItemCollection();
            
            // The root node takes the source folder's plain DisplayName. Only child folders are
            // renamed through AdaptWellKnownFolder13.
            Folder fol = new Folder(srcFolder.DisplayName);           
            Folder parentFol = fol;

			stckFolders.Push(srcFolder);
            stckParents.Push(fol);
			while (stckFolders.Count > 0)
			{
                Ews.Folder folScr = stckFolders.Pop();
                parentFol = stckParents.Pop();

                SbcEsTrace.WriteTrace("ExchangeWebService::GetFolders: Processing folder - [{0}]", folScr.DisplayName);
                
				string strFolderName = AdaptWellKnownFolder13(folScr);                
                
                // The view is shared across all folders, so its offset must be reset before paging
                // through each folder's children.
                subFoldView.Offset = 0;
                do
                {
				// This break leaves the do-while at once, without checking the loop condition. A
				// folder with no children therefore makes no FindFolders call.
				if (folScr.ChildFolderCount <= 0)
					break;

					try
					{
						frSubFolders = folScr.FindFolders(subFoldView);
					}
					catch (ArgumentException)
					{
						// On Exchange 2007 the well known folder id cant queried by the property definiton
						PropertySet psExch2007 = new PropertySet(FolderSchema.DisplayName, FolderSchema.ChildFolderCount, FolderSchema.TotalCount);
						// Fallback for servers that reject the requested property set: the same
						// query is retried without WellKnownFolderName.
						subFoldView.PropertySet = psExch2007;
						frSubFolders = folScr.FindFolders(subFoldView);
					}
                    
                    SbcEsTrace.WriteTrace(string.Format("ExchangeWebService::GetFolders: Found folder - [{0}]", frSubFolders.Folders.Count));
                    foreach (Ews.Folder f in frSubFolders.Folders)
                    {                        
						strFolderName = AdaptWellKnownFolder13(f);

                        Folder fs = new Folder(strFolderName);
                        // Children are linked to their parent in FindFolders order. The stack then
                        // makes the last child found the next folder walked.
                        fs.Parent = parentFol;                        
                        parentFol.SubFolders.Add(fs);

                        stckFolders.Push(f);
                        stckParents.Push(fs);
                    }

                    // Moves to the next page. The loop condition reads the same MoreAvailable
                    // flag, so the offset and the loop stay in step.
                    if (frSubFolders.MoreAvailable)
                        subFoldView.Offset += subFoldView.PageSize;
                    
                    // Need to set the originally property set during the MoreAvailable loop, 
                    // becuse changing it during the loop with a new psExch2010Or2013PropSet leads into the error: 
                    //       "The property with the key n has already been added to the dictionary."
                    subFoldView.PropertySet = psExch2010Or2013;
                }
                while (frSubFolders.MoreAvailable);
                
                // With bOnlyFolders set, the tree is built without items; otherwise each folder's
                // items are fetched right after its children are queued.
                if (bOnlyFolders == true)
                {
                    SbcEsTrace.WriteTrace("ExchangeWebService::GetFolders: Retrieving only folders ...");
                }
                else
                {
                    SbcEsTrace.WriteTrace("ExchangeWebService::GetFolders: Processing single items ...");
                    // Runs once per popped folder, so a tree of N folders costs at least N item
                    // searches unless a folder's TotalCount is zero.
                    ItemCollection cCurEmails = GetImapItems(folScr, dtFilterGreater, dtFilterLess);
                    if (cCurEmails != null)
                        SbcEsTrace.WriteTrace(string.Format("ExchangeWebService::GetFolders: Get single items - [{0}]", cCurEmails.Count));
                    else
                        SbcEsTrace.WriteTrace("ExchangeWebService::GetFolders: No imap items found");
                    
                    if ((cCurEmails != null) && (cCurEmails.Count > 0))
                    {
                        // Each item is pointed at its folder node before being added to that
                        // node's Emails collection.
                        foreach (ImapItem em in cCurEmails)
                            em.Parent = parentFol;

                        parentFol.Emails.Concat(cCurEmails);
                    }
                }
			}

            // Only the root node is returned; the rest of the tree hangs off it through SubFolders
            // and Parent.
            folders.Add(fol);
			
            return folders;
		}
        
        /// <summary>
        /// Pages through one folder's items with the date filter and wraps each supported EWS type
        /// in the matching local class. Items of other types are dropped. A search failure is
        /// logged and rethrown. A failure while wrapping one item is logged, and that item is
        /// skipped.
        /// </summary>
        protected ItemCollection GetImapItems(Ews.Folder srcFolder, DateTime dtFilterGreater, DateTime dtFilterLess)
		{
            FindItemsResults<Item> findResults = null;
            ItemCollection emails = new ItemCollection();

			ItemView view = new ItemView(nPageSize);

            // Tell the service to just deal with these properties
            PropertySet propset = new PropertySet(ItemSchema.Subject, ItemSchema.DateTimeCreated, ItemSchema.DateTimeReceived, ItemSchema.ItemClass);
            view.PropertySet = propset;

            SbcEsTrace.WriteTrace("ExchangeWebService::GetImapItems: Prepare to retrieving imap items");

            // Built once and reused for every page, so each page sees the same date window.
            SearchFilter filter = BuildSearchFilter(dtFilterGreater, dtFilterLess);
            
			do
			{
                try
                {
                    // An empty folder exits before any request. findResults is still null then, so
                    // the loop condition ends the loop and an empty collection is returned.
                    if (srcFolder.TotalCount <= 0)
                        break;

                    findResults = srcFolder.FindItems(filter, view);
                }
                catch (Exception ex)
                {
                    SbcEsTrace.WriteWarning("Error: Failed to call Folder::FindItems - {0}. Source: {1}", ex.Message, ex.Source);

                    SbcEsTrace.WriteTrace(string.Format("ExchangeWebService::GetImapItems: Read items - [{0}]", emails.Count));

                    // Rethrows the original exception so that GetItems' handlers for
                    // ServiceResponseException and ServiceRequestException still see its type.
                    throw;
                }
                
                SbcEsTrace.WriteTrace(string.Format("ExchangeWebService::GetImapItems: Found items - [{0}]", findResults.Items.Count));
				foreach (Item item in findResults.Items)
				{
					try
					{
                        ItemBase email = null;
						// Tested in a fixed order: e-mail, appointment, contact group, contact,
						// then task. The first match decides the wrapper class.
						if (item is EmailMessage)
						{
							SbcEsTrace.WriteTrace("ExchangeWebService::GetMessages: Got a EmailMessage");
							email = new Email(item as EmailMessage);
						}
						else if (item is Appointment)
						{
							SbcEsTrace.WriteTrace("ExchangeWebService::GetMessages: Got a Appointment");
							email = new CalendarItem(item as Appointment);
						}
						else if (item is ContactGroup)
						{
							SbcEsTrace.WriteTrace("ExchangeWebService::GetMessages: Got a ContactGroup");
							email = new ContactGroupItem(item as ContactGroup);
						}
						else if (item is Contact)
						{
							SbcEsTrace.WriteTrace("ExchangeWebService::GetMessages: Got a Contact");
							email = new ContactItem(item as Contact);
						}
						else if (item is Task)
						{
							SbcEsTrace.WriteTrace("ExchangeWebService::GetMessages: Got a Task");
							email = new TaskItem(item as Task);
						}

                        else
                            email = null;
                       
                        // Unsupported item types leave email null and are not added, so the count
                        // can be lower than the page size even on a full page.
                        if (email != null)
						    emails.Add(email);
				}
					catch (Exception ex)
					{
                        // Catches per item, so one bad item does not stop the rest of the page or
                        // the later pages.
                        SbcEsTrace.WriteWarning("Failed to construct email object - " + ex.Message);
					}
				}

                // Offset grows by PageSize for each full page. For example, with 2500 matches the
                // pages start at 0, 1000 and 2000.
                if (findResults.MoreAvailable == true)
                {
                    SbcEsTrace.WriteTrace("ExchangeWebService::GetMessages: More available items");
                    view.Offset += view.PageSize;
                }
                else
				{
                    SbcEsTrace.WriteTrace("ExchangeWebService::GetImapItems: No more items");
				}            

			}
            while ((findResults != null) && (findResults.MoreAvailable == true));

            SbcEsTrace.WriteTrace(string.Format("ExchangeWebService::GetImapItems: Read items - [{0}]", emails.Count));
            
            return emails;
        }

        /// <summary>
        /// Builds the filter: received before dtFilterLess, and created before dtFilterLess, and
        /// either received or created after dtFilterGreater. All comparisons are strict, so an item
        /// stamped exactly on a bound is excluded.
        /// </summary>
        protected SearchFilter BuildSearchFilter(DateTime dtFilterGreater, DateTime dtFilterLess)
        {
            // Filter all messages greater than the passed time stamp
            List<SearchFilter> lCriteria = new List<SearchFilter>();
            // The lower bound is met if either timestamp is later, so an item received before the
            // window but created inside it is still included, provided both timestamps are before
            // the upper bound.
            lCriteria.Add(new SearchFilter.IsGreaterThan(ItemSchema.DateTimeReceived, dtFilterGreater));
            lCriteria.Add(new SearchFilter.IsGreaterThan(ItemSchema.DateTimeCreated, dtFilterGreater));
            SearchFilter gFilter = new SearchFilter.SearchFilterCollection(LogicalOperator.Or, lCriteria.ToArray());

            // Filter all messages less than the passed time stamp
            List<SearchFilter> lLessCriteria = new List<SearchFilter>();
            // The upper bound applies to both timestamps; an item is excluded if either timestamp
            // is at or after dtFilterLess.
            lLessCriteria.Add(new SearchFilter.IsLessThan(ItemSchema.DateTimeReceived, dtFilterLess));
            lLessCriteria.Add(new SearchFilter.IsLessThan(ItemSchema.DateTimeCreated, dtFilterLess));
            lLessCriteria.Add(gFilter);
            return new SearchFilter.SearchFilterCollection(LogicalOperator.And, lLessCriteria.ToArray());
        }

        /// <summary>
        /// Opens a new management shell for each call, reads the mailbox's current permissions,
        /// then adds FullAccess for the configured account. Called from GetItems before its single
        /// retry.
        /// </summary>
        protected void GrantSEPUserFullPermissionToMailbox(Mailbox mbxUser)
        {
            ExchangeManagementShell shell = ExchangeManagementShell.Create(true);

            // Check if he sesam user is already available on this mailbox
            shell.GetMailboxPermission(mbxUser);

            IEsConfiguration esConfig = ExchangeServerManager.GetConfiguration();
            ADUser esUser = new ADUser(esConfig.User, esConfig.SAMAccount);
            // The account is rebuilt from configuration each time, so it matches the account EWS
            // logs in with.
            shell.AddMailboxPermission(esUser, mbxUser, MailboxRights.FullAccess);
        }

        /// <summary>
        /// Same grant as GrantSEPUserFullPermissionToMailbox, but passes null as the mailbox. Only
        /// Initialize calls it, right after creating the account.
        /// </summary>
        protected void GrantSEPUserFullPermissionToAllMailboxes()
        {
            ExchangeManagementShell shell = ExchangeManagementShell.Create(true);
            IEsConfiguration esConfig = ExchangeServerManager.GetConfiguration();
            ADUser esUser = new ADUser(esConfig.User, esConfig.SAMAccount);
            // The effect of a null mailbox is decided by AddMailboxPermission.
            shell.AddMailboxPermission(esUser, null, MailboxRights.FullAccess);
        }
        
        /// <summary>
        /// Returns the name used for a folder node. Under the Exchange2013 schema, a folder that
        /// has a WellKnownFolderName is named "#Name#" instead of its display name. For example,
        /// the inbox becomes "#Inbox#". Other folders keep their DisplayName.
        /// </summary>
        protected string AdaptWellKnownFolder13(Ews.Folder folder) 
        {
            string strFolderName = folder.DisplayName;
            try
            {
                // Specify EWS URL for folder with well-known name - #WellKnownFolderName#
                // otherwise specify simple folder DisplayName.
                // This code should only work against an Exchange 2013
                // Will fail against earlier versions
                if (m_service.RequestedServerVersion == ExchangeVersion.Exchange2013 && folder.WellKnownFolderName != null)
                {
                    // Only values defined in the WellKnownFolderName enum are wrapped in hashes.
                    if (Enum.IsDefined(typeof(WellKnownFolderName), folder.WellKnownFolderName))
                    {
                        strFolderName = string.Format("#{0}#", folder.WellKnownFolderName.ToString());
                    }              
                }
            } catch (ServiceObjectPropertyException) {}
            // If the property was not loaded, ServiceObjectPropertyException is swallowed and the
            // display name read at the top is returned.
            return strFolderName;           
        }
        
        /// <summary>
        /// Returns true for any URL passed in.
        /// </summary>
        private static bool ValidateRedirectionUrlCallback(string url)
        {
            // This callback always passes...
            return true;
        }			
    }

}
