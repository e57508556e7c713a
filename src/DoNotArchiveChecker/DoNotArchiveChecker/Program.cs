/*
 * Takes a debug flag and an Exchange server name, looks up that server's legacyExchangeDN in the
 * Active Directory configuration partition, then finds visible mail-enabled users whose home
 * server matches it. Each user's mail nickname is used to log on through Redemption. Each
 * mailbox's folder tree is walked recursively from the Inbox's parent, printing folder names.
 * Hidden Enterprise Vault filter items in each folder are checked, and the folder is reported when
 * their named "Filter ID" property is 2. Static fields set by CheckCommandLineValues carry the
 * mode and server name into the lookups.
 */
using System;
using System.DirectoryServices;
using System.Text;
using Redemption;
namespace DoNotArchiveChecker
{
    class Program
    {
        /// <summary>
        /// Set true by CheckCommandLineValues when the first argument is above zero; adds
        /// diagnostic output and a pause after each mailbox.
        /// </summary>
        public static Boolean debugmode = false;
        public static String g_ExchangeServer;
        /// <summary>
        /// Stays null if the found server has no legacyExchangeDN value; the user filter then gets
        /// an empty home-server value.
        /// </summary>
        public static String g_legacyExchangeDN;


        
        static void Main(string[] args)
        {
            //Required Parameters - Exchange Server Name (only one at a time)
            g_ExchangeServer = "EXCH1";
            // Must run before the lookups, since it replaces the default server name and sets
            // debugmode; Main exits on a wrong argument count.
            if (!CheckCommandLineValues(args)) return;
          //Initial LDAP connection, locate the Configuration naming context, so we can query for all servers        
            string DefaultNamingContext = "";
            SearchResultCollection ArrayResults;




          DirectorySearcher searcher;
            
           if (debugmode) doutput("Debug Mode is turned on");


	        DirectoryEntry RootDSE = new DirectoryEntry("LDAP://RootDSE");
	        // RootDSE supplies the domain naming context, such as DC=corp,DC=local, and the
	        // configuration container is addressed as CN=Configuration under it.
	        DefaultNamingContext = RootDSE.Properties["defaultNamingContext"].Value.ToString();
	       

          if (debugmode)  doutput("Default Naming Context :" + DefaultNamingContext);
	        DirectoryEntry entry = new DirectoryEntry("LDAP://CN=Configuration," + DefaultNamingContext);

	        searcher = new DirectorySearcher(entry);
          searcher.SearchScope = SearchScope.Subtree;
          // Escaping keeps characters such as * or ( in the server name from changing the filter's
          // structure.
          searcher.Filter = "(&(objectCategory=msExchExchangeServer)(cn=" + EscapeLdapFilter(g_ExchangeServer) + "))";
	        searcher.PropertiesToLoad.Add("legacyExchangeDN");

	        SearchResult result = searcher.FindOne();

	        if (result != null)
	        {
            //LOOP through result to find the LegacyDN of the Exchange server
            if (debugmode) doutput("  Found -> " + result.GetDirectoryEntry().Path);

              ResultPropertyCollection Properties = result.Properties;

                   // Property names returned by DirectorySearcher come back in lower case, which
                   // is why the comparison below uses "legacyexchangedn".
                   foreach (String PropertyName in Properties.PropertyNames)
                   {
                       foreach (Object PropertyValue in Properties[PropertyName])
                       {
                           if (debugmode) doutput("     " + PropertyName + " : " + PropertyValue.ToString());

                           if (PropertyName == "legacyexchangedn")
                           {
                               // If the property held several values, the last one read would be
                               // kept.
                               g_legacyExchangeDN = PropertyValue.ToString();
                           }

                       }
                   }
            

          }
	        else
	        {
            Console.WriteLine("Exchange server specified on command line could not be found: " + g_ExchangeServer);
            return;
                
	        }


          
         if (debugmode) doutput("LegacyExchangeDN of the Exchange server is " + g_legacyExchangeDN);
	        entry = null;
	        searcher = null;

	        entry = new DirectoryEntry("LDAP://" + DefaultNamingContext);
          searcher = new DirectorySearcher(entry);
          // A nonzero PageSize makes FindAll use paged results, so more users than the server's
          // size limit can be returned.
          searcher.SearchScope = SearchScope.Subtree; searcher.PageSize = 100;
          // The nested clauses reduce to four conditions: a mail nickname exists, the user is not
          // hidden from address lists, it is a person of class user, and its home server equals
          // the server's legacy DN.
          searcher.Filter = "(&(&(&(&(mailnickname=*)(!(msExchHideFromAddressLists=TRUE))(|(&(objectCategory=person)(objectClass=user)(msExchHomeServerName=" + EscapeLdapFilter(g_legacyExchangeDN) +  ")))))))";
	        searcher.PropertiesToLoad.Add("mailnickname");
	        //Grab all users on this Exchange server
	        ArrayResults = searcher.FindAll();
          if (debugmode) doutput("Number of results found: " + (ArrayResults.Count));

          // HH with tt prints a 24-hour clock plus AM/PM, for example 14:05:09 PM.
          doutput("Starting to process: " + String.Format("{0:HH:mm:ss tt}", DateTime.Now) );

          //Process the Mailboxes one by ones
          if (result != null)
          {
              foreach (SearchResult UserResult in ArrayResults)
           {
               foreach (string PropertyName in UserResult.Properties.PropertyNames)
               {
                   foreach (Object PropertyValue in UserResult.Properties[PropertyName])
                   {
                       if (PropertyName == "mailnickname")
                       {
                    
                           if (debugmode) doutput("  >> Processing << " + PropertyValue);
                           // Each nickname gets its own Redemption logon; the plain server name is
                           // passed, not the legacy DN.
                           ProcessMbx(g_ExchangeServer, PropertyValue.ToString());
                           if (debugmode) Console.ReadLine();
                       }
                   }
               }
           }
                
          }
          else
          {
              Console.WriteLine("No users found on this server.");
              return;
          }
            doutput("Finished processing: " + String.Format("{0:HH:mm:ss tt}", DateTime.Now) );
	        Console.WriteLine("Press return"); Console.ReadLine();
        }
        public static void ProcessMbx(String sExchangeServerName,String sMbxNickName)
        {
            RDOSession rdoSession = new RDOSession();
            try
            {
                // A failed logon prints the exception and skips only this mailbox; the remaining
                // users are still processed.
                rdoSession.LogonExchangeMailbox(sMbxNickName, sExchangeServerName);
            }
            catch(Exception e)
            {
                Console.WriteLine("{0} Exception logged.", e);
                return;
            }
                   
                      
                      RDOFolder InboxFolder = rdoSession.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
                      // The Inbox's parent is the root of the visible folder tree, so sibling
                      // folders such as Sent Items are also walked, starting at depth 1.
                      RDOFolder OutermostFolder = InboxFolder.Parent;
		                  CheckFolder(OutermostFolder, rdoSession, 1);

                      rdoSession.Logoff();
                      rdoSession = null;

        }

          public static void CheckFolder(RDOFolder f, RDOSession s, Int32 depth)
          {
              string depthpad = "      ";

              // The indent is six spaces plus one per level; depth 3 gives nine spaces.
              for (Int32 i = 1; i <= depth; i++)
              {
                  depthpad = depthpad + " ";
              }

              System.Console.WriteLine(depthpad + " " + f.Name);

              foreach (RDOMail item in f.HiddenItems)
              {
                  // The length check keeps Substring from throwing on shorter message classes, and
                  // ToUpper makes the prefix match case-insensitive.
                  if (item.MessageClass.Length >= 26 && item.MessageClass.ToUpper().Substring(0, 26) == "IPM.ENTERPRISEVAULT.FILTER")
                  {

                  
                      MAPIUtils util = new MAPIUtils();
                      // PropList holds the property tags on the hidden item and is indexed from 1
                      // to Count.
                      PropList p = util.HrGetPropList(item, true);
                      SafeMailItem smail = new SafeMailItem();

                      // Wrapping the item lets get_Fields read each property by its tag.
                      smail.Item = item;

                      for (int i = 1; i <= p.Count; i++)
                      {

                          int id = p[i];
                          object fieldValue = smail.get_Fields(id);
                        

                          // A set high bit means a property ID of 0x8000 or more, a named property
                          // whose name must be resolved through GetNamesFromIDs.
                          if ((id & 0x80000000L) == 0x80000000L)
                          {
                              object nameID = util.GetNamesFromIDs(smail, id).ID;
                              if (nameID.ToString() == "Filter ID")
                              {
                                  // The value is compared as text, so only a value rendering as
                                  // "2" triggers the message.
                                  if (fieldValue.ToString() == "2")
                                  {
                                      System.Console.WriteLine(depthpad + " - Do Not Archive is set on above folder");
                                  }
                              }
                          }

                      }
                  }
              }
                  // Child folders print one level deeper; the change is local to this call.
                  depth++;

            foreach (RDOFolder folder in f.Folders)
              {
              CheckFolder(folder, s, depth);
              }
        }


        // ---------------- S U P P O R T I N G   F U N C T I O N S ---------------- //
        public static Boolean CheckCommandLineValues(string[] args)
        {
            int iMode;

            // Exactly two arguments are accepted; any other count prints the usage message.
            if ((args.Length < 2) || (args.Length > 2))
            {   
                doutput("\n\n*** Insufficient arguments, need mode (1 or 0), followed by name of Exchange Server ***\n\n");
                                
                return false;
            }

            //Process debug switch
            iMode = Int32.Parse(args[0]);
            // Any positive number enables debug mode, while zero or a negative number leaves it
            // off; a non-numeric value makes Int32.Parse throw.
            if (iMode > 0) debugmode = true;

            //Process Exchange server name
            g_ExchangeServer = args[1];
            

            return true;

        }

         /// <summary>
         /// Writes unconditionally; callers test debugmode themselves before calling.
         /// </summary>
         public static void doutput(string t)
        {
            Console.WriteLine(t);
        }

        /// <summary>
        /// Replaces LDAP filter special characters with backslash hex escapes, so "EX(1)" becomes
        /// "EX\281\29"; null is returned unchanged.
        /// </summary>
        private static string EscapeLdapFilter(string value)
        {
            if (value == null) return value;
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

    }
}
