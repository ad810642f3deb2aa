/*
 * Gathers Active Directory and local Windows accounts for a list of SIDs and writes them into
 * database tables. Each SID is first looked up in the forest's global catalog; users found there
 * are kept, and groups found there are expanded through their members into users and user-group
 * mappings. SIDs the catalog does not know are then matched against the users and groups of one
 * machine, read through the WinNT provider. The domain results pass through static lists that
 * GetAllGroupUsersAndDomain points at fresh lists before FillGroupsAndMappings runs, so two
 * collections must not run at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;
using System.Configuration;
using System.Threading;

using MinoTia.WMI_UserGroup.DTO;

namespace MinoTia.WMI_UserGroup
{
    /// <summary>
    /// Class for working with Active Directory
    /// </summary>
    public class AdministrativeFunctions
    {

        /// <summary>
        /// Filled by FillGroupsAndMappings; each GetAllGroupUsersAndDomain call points them at its
        /// own fresh lists.
        /// </summary>
        private static List<IAccount> domainUserGroupMappings = new List<IAccount>();
        /// <summary>
        /// Both lists are checked with Contains before each add, so an account reached through
        /// several groups or repeated SIDs is stored once, judged by the account's Equals.
        /// </summary>
        private static List<IAccount> domainUsers = new List<IAccount>();
        private static List<IAccount> domainGroups = new List<IAccount>();

        /// <summary>
        /// Returns a dictionary whose six keys are always present, each holding a list that may be
        /// empty. Domain lookups run before local ones because only the SIDs the global catalog
        /// does not find are matched against the machine's accounts.
        /// </summary>
        public Dictionary<string, List<IAccount>> GetAllGroupUsersAndDomain(List<string> sids)
        {
            Dictionary<string, List<IAccount>> accounts = new Dictionary<string, List<IAccount>>();

            accounts.Add("local_users", new List<IAccount>());
            accounts.Add("local_groups", new List<IAccount>());

            accounts.Add("domain_users", new List<IAccount>());
            accounts.Add("domain_groups", new List<IAccount>());

            accounts.Add("user_group_local", new List<IAccount>());
            accounts.Add("user_group_domain", new List<IAccount>());

            string machine = Environment.MachineName;

            // A missing or unparsable IsRunningOnLocalMachine setting throws inside the try and is
            // swallowed, leaving Environment.MachineName as the machine to read; only a value of
            // true switches to LocalMachineName.
            try
            {
                // Overwrite local user info (if local machine is not the same as running machine).
                bool isOnLocalMachine = bool.Parse(ConfigurationManager.AppSettings["IsRunningOnLocalMachine"]);

                if (isOnLocalMachine)
                    machine = ConfigurationManager.AppSettings["LocalMachineName"];
            }
            catch
            {
            }

            // Opening the current forest throws when the computer cannot reach a forest, before
            // any list is filled.
            using (Forest forest = Forest.GetCurrentForest())
            {
                var domains = forest.Domains;
            }

            // The domain lists are the fresh ones added above, so no call returns an earlier one's.
            domainGroups = accounts["domain_groups"];
            domainUsers = accounts["domain_users"];
            domainUserGroupMappings = accounts["user_group_domain"];

            // FillGroupsAndMappings writes into the static fields, so they must already point at
            // the dictionary's lists or its results would land in lists the caller never sees.
            List<string> notFoundSids =  FillGroupsAndMappings(sids);

            // The local pass gets only the SIDs left unresolved, so a SID found in the domain is
            // never also read as a local account.
            GetLocalAccounts(accounts["local_users"], accounts["local_groups"], accounts["user_group_local"], machine, notFoundSids);

            return accounts;
        }

        /// <summary>
        /// Runs InsertDBAllGroupUsersAndDomain on a thread-pool thread and blocks until PoolWorker
        /// signals the event. A failure comes back as text in the shared StringBuilder and is
        /// rethrown here as a plain Exception whose message holds the original type, message and
        /// stack trace, so the caller sees the failure but not the original exception type.
        /// </summary>
        public void InsertDBAllGroupUsersAndDomainOnThread()
        {
            using (AutoResetEvent autoResetEvent = new AutoResetEvent(false))
            {
                StringBuilder exceptionDescription = new StringBuilder();

                ThreadPool.QueueUserWorkItem(new WaitCallback(this.PoolWorker), new object[] { autoResetEvent, exceptionDescription });
                WaitHandle.WaitAll(new WaitHandle[] { autoResetEvent });

                if (exceptionDescription.Length > 0)
                    throw new Exception(exceptionDescription.ToString());
            }
        }

        /// <summary>
        /// Builds one DTOUserGroupDomain dataset holding every account and mapping and saves it
        /// with one ExecuteUpdate call, which writes all its tables inside a single transaction
        /// scope. Failures are logged and rethrown.
        /// </summary>
        public void InsertDBAllGroupUsersAndDomain()
        {
            try
            {
                DateTime start = DateTime.Now;

                DTOUserGroupDomain dtoUserGroupDomain = new DTOUserGroupDomain();
                DTOPermissions dtoPermissions = new DTOPermissions();

                List<string> sidsDb = new List<string>();

                // Adds a single row with an empty value to DELETE_ALL_USERS_FROM_ACTIVE_DIRECTORY
                // so that table has a pending change when the dataset is saved along with the new
                // rows.
                dtoUserGroupDomain.DELETE_ALL_USERS_FROM_ACTIVE_DIRECTORY.AddDELETE_ALL_USERS_FROM_ACTIVE_DIRECTORYRow("");
                // The SIDs to resolve come from DIM_PERMISSION. Passing null parameters works only
                // while that select command has no parameters, since GetDataAdapter reads
                // dsParameters just in that case.
                SqlUtil.FillData(null, dtoPermissions);

                foreach (DTOPermissions.DIM_PERMISSIONRow objDB in dtoPermissions.DIM_PERMISSION)
                    sidsDb.Add(objDB.SID);
 
                Dictionary<string, List<IAccount>> accounts = GetAllGroupUsersAndDomain(sidsDb);

                // Local users and groups go into the same DIM_DOMAIN_USER and DIM_DOMAIN_GROUP
                // tables as domain ones, told apart only by their Domain value. The typed foreach
                // loops cast each element, so an entry of another type would throw
                // InvalidCastException.
                foreach (User userDomain in accounts["domain_users"])
                    dtoUserGroupDomain.DIM_DOMAIN_USER.AddDIM_DOMAIN_USERRow(userDomain.Name, userDomain.Sid, userDomain.Domain);

                foreach (User userLocal in accounts["local_users"])
                    dtoUserGroupDomain.DIM_DOMAIN_USER.AddDIM_DOMAIN_USERRow(userLocal.Name, userLocal.Sid, userLocal.Domain);

                foreach (Group groupDomain in accounts["domain_groups"])
                    dtoUserGroupDomain.DIM_DOMAIN_GROUP.AddDIM_DOMAIN_GROUPRow(groupDomain.Name, groupDomain.Sid, groupDomain.Domain);

                foreach (Group groupLocal in accounts["local_groups"])
                    dtoUserGroupDomain.DIM_DOMAIN_GROUP.AddDIM_DOMAIN_GROUPRow(groupLocal.Name, groupLocal.Sid, groupLocal.Domain);

                // Mapping rows carry only names and domains, so the empty SIDs on local mappings
                // built by GroupUsers never reach the table.
                foreach (UserGroup userGroupDomain in accounts["user_group_domain"])
                    dtoUserGroupDomain.DOMAIN_USER_GROUP.AddDOMAIN_USER_GROUPRow(userGroupDomain.Group.Name, userGroupDomain.Group.Domain, userGroupDomain.User.Name, userGroupDomain.User.Domain);

                foreach (UserGroup userGroupLocal in accounts["user_group_local"])
                    dtoUserGroupDomain.DOMAIN_USER_GROUP.AddDOMAIN_USER_GROUPRow(userGroupLocal.Group.Name, userGroupLocal.Group.Domain, userGroupLocal.User.Name, userGroupLocal.User.Domain);

                SqlUtil.ExecuteUpdate(dtoUserGroupDomain);

                // Example: 3 domain and 2 local users are logged as "Users: 5 (domain = 3, local =
                // 2);".
                string msg = "Insert Group-Users (" + start.ToString() + " - " + DateTime.Now.ToString() + ")\n";
                msg += "Users: " + (accounts["domain_users"].Count + accounts["local_users"].Count)
                     + " (domain = " + (accounts["domain_users"].Count) + ", local = " + (accounts["local_users"].Count) + ");\n";
                msg += "Groups: " + (accounts["domain_groups"].Count + accounts["local_groups"].Count)
                     + " (domain = " + (accounts["domain_groups"].Count) + ", local = " + (accounts["local_groups"].Count) + ");\n";
                msg += "Users-Groups: " + (accounts["user_group_domain"].Count + accounts["user_group_local"].Count) + ".";
                
                Log.LogMessage(msg);
            }
            catch (Exception ex)
            {
                // Logged here before rethrowing, so the failure is recorded even though PoolWorker
                // also captures it for the waiting caller.
                Log.LogException(ex);
                throw ex;
            }
        }

        #region private methods

        /// <summary>
        /// Resolves each SID with its own searcher on a global catalog of the current forest,
        /// taking at most one match. A match whose objectCategory lacks CN=Group becomes a User; a
        /// group becomes a Group, and every member returned by a recursive GetMembers that is not a
        /// group is added as a user with a mapping to that group. SIDs with no match are returned
        /// for the local pass; an empty sids list returns an empty list.
        /// </summary>
        private static List<string> FillGroupsAndMappings(List<string> sids)
        {
            List<string> notFoundSids = new List<string>();

            using (Forest forest = Forest.GetCurrentForest())
            using (GlobalCatalog globalCatalog = forest.FindGlobalCatalog())
            {
                foreach (string sid in sids)
                {
                    using (DirectorySearcher dSearcher = globalCatalog.GetDirectorySearcher())
                    {
                        dSearcher.PageSize = 500;
                        // Matches only objects whose class and category are both user or group,
                        // with the SID escaped so characters special in LDAP filters cannot change
                        // the filter.
                        dSearcher.Filter = string.Format("(&(|(objectClass=user)(objectClass=group))(|(objectCategory=group)(objectCategory=user)) (objectSid={0}))", EscapeLdapFilterValue(sid));

                        SearchResult sResult = dSearcher.FindOne();
                        if (sResult != null)
                        {
                            string domain;
                            // The domain comes from the matched entry's distinguished name, e.g.
                            // DC=corp,DC=example gives corp.example.
                            using (DirectoryEntry de = new DirectoryEntry(sResult.Path))
                                domain = GetDomainName(de);

                            // objectSid is binary; SecurityIdentifier reads it from offset 0 and
                            // Value gives the S-1-... string form stored in User and Group.
                            SecurityIdentifier objSid = new SecurityIdentifier((byte[])sResult.Properties["objectSid"][0], 0);
                            string name = (string)sResult.Properties["samAccountName"][0];

                            // The test ignores case; a user's objectCategory, such as one starting
                            // with CN=Person, contains no CN=Group and so takes this branch.
                            if (sResult.Properties["objectCategory"][0].ToString().IndexOf("CN=Group", StringComparison.InvariantCultureIgnoreCase) < 0)
                            {
                                User user = new User(objSid.Value, name, domain);
                                if (!domainUsers.Contains(user))
                                    domainUsers.Add(user);
                            }
                            else
                            {
                                Group group = new Group(objSid.Value, name, domain);

                                // The group is looked up again by samAccountName in its own
                                // domain, because member expansion works on a GroupPrincipal
                                // rather than a search result.
                                using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain, domain))
                                using (GroupPrincipal gp = GroupPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, name))
                                {
                                    foreach (Principal principal in gp.GetMembers(true))
                                    {
                                        // Any member whose structural class is not group is stored
                                        // as a user, with its domain taken from its own
                                        // distinguished name so members from other domains keep
                                        // their own domain.
                                        if (!principal.StructuralObjectClass.Equals("group", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            User user = new User(principal.Sid.Value, principal.SamAccountName, GetDomainName(principal.DistinguishedName));

                                            if (!domainUsers.Contains(user))
                                                domainUsers.Add(user);

                                            // Mappings are de-duplicated by the value equality of User and
                                            // Group.
                                            if (domainUserGroupMappings.FirstOrDefault(ug => ((UserGroup)ug).Group.Equals(group) && ((UserGroup)ug).User.Equals(user)) == null)
                                                domainUserGroupMappings.Add(new UserGroup(user, group));
                                        }
                                    }
                                }

                                // The group is added after its members and only once, even if its
                                // SID appears twice in the input; its members are still expanded
                                // each time.
                                if (!domainGroups.Contains(group))
                                    domainGroups.Add(group);
                            }
                        }
                        else
                            notFoundSids.Add(sid);
                    }
                }
            }

            return notFoundSids;
        }

        /// <summary>
        /// Replaces backslash, asterisk, both parentheses and NUL with a backslash and two hex
        /// digits; e.g. a*b becomes a\2ab. Null and empty input come back unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append(@"\5c"); break;
                    case '*': escaped.Append(@"\2a"); break;
                    case '(': escaped.Append(@"\28"); break;
                    case ')': escaped.Append(@"\29"); break;
                    case '\0': escaped.Append(@"\00"); break;
                    default: escaped.Append(c); break;
                }
            }

            return escaped.ToString();
        }

        /// <summary>
        /// Both entry overloads read the first distinguishedname value and throw if the entry has
        /// none.
        /// </summary>
        private static string GetDomainName(SearchResult entry)
        {
            string dName = entry.Properties["distinguishedname"][0].ToString();

            return GetDomainName(dName);
        }

        private static string GetDomainName(DirectoryEntry entry)
        {
            string dName = entry.Properties["distinguishedname"][0].ToString();

            return GetDomainName(dName);
        }

        /// <summary>
        /// Keeps only components starting with uppercase DC= and joins them with dots:
        /// CN=Bob,OU=Staff,DC=corp,DC=example,DC=com becomes corp.example.com. A name with no DC
        /// component gives an empty string; the trailing dot is removed only when something was
        /// appended.
        /// </summary>
        private static string GetDomainName(string distinguishedName)
        {
            StringBuilder domainName = new StringBuilder();

            string[] array = distinguishedName.Split(',');
            foreach (string currentElement in array)
            {
                if (currentElement.StartsWith("DC="))
                {
                    domainName.Append(currentElement.Replace("DC=", string.Empty));
                    domainName.Append(".");
                }
            }

            if (domainName.Length > 0)
                domainName = domainName.Remove(domainName.Length - 1, 1);

            return domainName.ToString();
        }

        /// <summary>
        /// Lists every group in the domain through a paged LDAP search with pages of 2000, storing
        /// each group's SID, samAccountName and the given domain name. Returns null instead of an
        /// empty list when nothing is found, so a caller must check for null.
        /// </summary>
        private List<IAccount> GetDomainGroups(string domain)
        {
            List<IAccount> domainGroups = new List<IAccount>();

            using (DirectoryEntry dEntry = new DirectoryEntry("LDAP://" + domain))
            using (DirectorySearcher dSearcher = new DirectorySearcher(dEntry))
            {
                dSearcher.Filter = "(objectClass=group)";
                dSearcher.PageSize = 2000;

                SearchResultCollection resultCol = dSearcher.FindAll();
                DirectoryEntry result;
                SecurityIdentifier objSid;
                string name;

                foreach (SearchResult resEnt in resultCol)
                {
                    result = resEnt.GetDirectoryEntry();

                    objSid = new SecurityIdentifier((byte[])result.Properties["objectSid"].Value, 0);
                    name = (string)result.Properties["samAccountName"].Value;

                    domainGroups.Add(new Group(objSid.Value, name, domain));
                }
            }

            return domainGroups.Count > 0 ? domainGroups : null;
        }

        /// <summary>
        /// Finds the users matching the fixed filter, records each one and adds its group
        /// memberships to userGroup through UserGroups; the list is changed in place.
        /// </summary>
        private List<IAccount> GetDomainUsers(ref List<IAccount> userGroup, string domain)
        {
            List<IAccount> domainUsers = new List<IAccount>();

            using (DirectoryEntry dEntry = new DirectoryEntry("LDAP://" + domain))
            using (DirectorySearcher dSearcher = new DirectorySearcher(dEntry))
            {
                dSearcher.Filter = "(&(objectClass=user)(samAccountName=sampleuser))";
                dSearcher.PageSize = 2000;

                SearchResultCollection resultCol = dSearcher.FindAll();
                DirectoryEntry result;
                SecurityIdentifier objSid;
                string name;

                foreach (SearchResult resEnt in resultCol)
                {
                    result = resEnt.GetDirectoryEntry();

                    objSid = new SecurityIdentifier((byte[])result.Properties["objectSid"].Value, 0);
                    name = (string)result.Properties["samAccountName"].Value;

                    domainUsers.Add(new User(objSid.Value, name, domain));

                    UserGroups(result, userGroup, name, domain);
                }
            }

            return domainUsers;
        }

        /// <summary>
        /// Adds a mapping for each group in the entry's memberOf, then recurses into that group's
        /// own memberOf, so the user is also mapped to every group nested above it. A mapping
        /// already present for the same user, group name and domain stops both the add and the
        /// recursion, which also keeps cyclic group nesting from looping forever. Groups are given
        /// the user's domain, and every SID on these mappings is empty.
        /// </summary>
        private void UserGroups(DirectoryEntry de, List<IAccount> userGroups, string userAccount, string domain)
        {
            object memberOf = null;
            try
            {
                memberOf = de.Properties["memberOf"];
            }
            catch
            { }

            if (memberOf != null)
            {
                string name;

                foreach (object obj in (IEnumerable)memberOf)
                {
                    // Each memberOf value is a distinguished name, bound through LDAP to read the
                    // group's samAccountName; a group that cannot be read is logged and skipped.
                    using (DirectoryEntry userGroup = new DirectoryEntry("LDAP://" + obj.ToString()))
                    {
                        try
                        {
                            name = (string)userGroup.Properties["samAccountName"].Value;
                        }
                        catch (Exception ex)
                        {
                            string description = string.Format("Exception occured for user '{0}' when searching for property 'samAccountName' in directory entry '{1}'", userAccount, obj);
                            Log.LogMessage(description);
                            Log.LogException(ex);
                            continue;
                        }

                        IEnumerator<IAccount> accounts = userGroups.GetEnumerator();
                        bool userFound = false;
                        UserGroup ug;

                        while (accounts.MoveNext())
                        {
                            ug = accounts.Current as UserGroup;

                            if (ug != null && ug.User != null && ug.Group != null
                                && ug.User.Domain == domain && ug.User.Name == userAccount
                                && ug.Group.Domain == domain && ug.Group.Name == name)
                            {
                                userFound = true;
                                break;
                            }
                        }

                        if (!userFound)
                        {
                            userGroups.Add(new UserGroup(new User(string.Empty, userAccount, domain), new Group(string.Empty, name, domain)));
                            UserGroups(userGroup, userGroups, userAccount, domain);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Enumerates a WinNT group's members through the ADSI Members method and adds a mapping
        /// for each member whose schema class is user; nested groups are not expanded. Each side's
        /// domain is its entry's parent name and both SIDs are empty. If invoking Members fails,
        /// the group adds nothing.
        /// </summary>
        private void GroupUsers(DirectoryEntry de, List<IAccount> groupUsers)
        {
            object members = null;
            try
            {
                members = de.Invoke("Members", null);
            }
            catch
            { }

            if (members != null)
            {
                foreach (object property in (IEnumerable)members)
                {
                    using (DirectoryEntry result = new DirectoryEntry(property))
                    {
                        if (result.SchemaClassName.ToLower() == "user")
                            groupUsers.Add(new UserGroup(new User(string.Empty, result.Name, result.Parent.Name), new Group(string.Empty, de.Name, de.Parent.Name)));
                    }
                }
            }
        }

        private void GetLocalAccounts(List<IAccount> users, List<IAccount> groups, List<IAccount> userGroups, string machine, List<string> sids)
        {

            using (DirectoryEntry dentry = new DirectoryEntry(@"WinNT://" + machine))
            {
                SecurityIdentifier objSid;

                foreach (DirectoryEntry child in dentry.Children)
                {
                    if (child.SchemaClassName.Equals("user", StringComparison.InvariantCultureIgnoreCase) || child.SchemaClassName.Equals("group", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Each WinNT user or group is expected to carry a binary objectSid,
                        // converted here to string form for the comparison.
                        objSid = new SecurityIdentifier((byte[])child.Properties["objectSid"].Value, 0);

                        if (sids.Contains(objSid.Value, StringComparer.InvariantCultureIgnoreCase))
                        {
                            if (child.SchemaClassName.Equals("user", StringComparison.InvariantCultureIgnoreCase))
                                users.Add(new User(objSid.Value, child.Name, child.Parent.Name));
                            else if (child.SchemaClassName.ToLower() == "group")
                            {
                                groups.Add(new Group(objSid.Value, child.Name, child.Parent.Name));
                                GroupUsers(child, userGroups);
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region Thread Pool

        /// <summary>
        /// The state array must hold the event first and the StringBuilder second, as
        /// InsertDBAllGroupUsersAndDomainOnThread passes them. Setting the event in finally wakes
        /// the waiting caller whether the work succeeded or threw.
        /// </summary>
        private void PoolWorker(Object state)
        {
            Object[] args = (Object[])state;
            AutoResetEvent autoResetEvent = (AutoResetEvent)args[0];
            StringBuilder exceptionDescription = args[1] as StringBuilder;

            try
            {
                InsertDBAllGroupUsersAndDomain();
            }
            catch (Exception ex)
            {
                exceptionDescription.AppendLine(ex.ToString());
                exceptionDescription.AppendLine(ex.Message);
            }
            finally
            {
                autoResetEvent.Set();
            }
        }

        #endregion
    }
}
