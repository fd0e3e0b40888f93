/*
 * Keeps an in-memory cache of application roles and Windows domain users that is backed by the
 * ASP.NET SQL role and profile schema, and writes membership and profile changes through to both
 * the database and that cache. The constructor sets up a SqlRoleProvider and a SqlProfileProvider
 * against one SQL Server catalog. It then loads all roles, role descriptions, profiles and role
 * memberships into two dictionaries keyed by lowercase names. The instance methods add, update and
 * remove users and memberships: each one calls the providers, adjusts the cached UserInfo and
 * RoleInfo objects, and then raises OnAccessUpdate with the affected login, ignoring any exception
 * a handler throws. The static helpers install the schema, create or delete roles and write role
 * descriptions without needing an instance.
 */
using System;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Configuration.Provider;
using System.Configuration;
using System.Threading;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Web;
using System.Web.Hosting;
using System.Web.Configuration;
using System.Web.Security;
using System.Collections.Specialized;
using System.ServiceModel;
using System.Web.Profile;
using System.Web.Management;

namespace Modes.Security
{
    /// <summary>
    /// The m_Users dictionary also serves as the lock object around provider membership calls, so a
    /// membership check and the change that follows it run as one step for all threads using this
    /// instance.
    /// </summary>
    public class AspSqlRoleProvider : IDisposable
    {
        #region Public definitions

        /// <summary>
        /// Handlers receive the changes of one operation in one list; AddUserToRoles and
        /// RemoveUsersFromRole can put several entries in that list.
        /// </summary>
        public delegate void AccessUpdate(List<AccessChange> changes);

        /// <summary>
        /// Members start at 1, so default(EType) is 0 and matches no named member.
        /// </summary>
        public enum EType
        {
            Role = 1,
            User = 2,
            Profile = 3,
        }
        
        /// <summary>
        /// As with EType, the value 0 has no name here.
        /// </summary>
        public enum EAction 
        {
            Add = 1,
            Change = 2,
            Remove = 3,
        }

        /// <summary>
        /// Immutable notification record; its setters are private and only the constructors fill
        /// them.
        /// </summary>
        public class AccessChange
        {
            private AccessChange() { }

            public AccessChange(EType type, string name, EAction action)
            {
                Type = type;
                Name = name;
                Action = action;
            }

            /// <summary>
            /// This is the constructor that every notification raised in this class uses, so Type
            /// and Action keep their default 0 and only Name carries the changed login.
            /// </summary>
            public AccessChange(string name)
            {
                Name = name;
            }

            public EType Type { get; private set; }
            public string Name { get; private set; }
            public EAction Action { get; private set; }
        }
        #endregion

        #region Private fields
        /// <summary>
        /// Backing field for OnAccessUpdate; the add and remove accessors swap it atomically, and
        /// raisers test it for null before invoking it.
        /// </summary>
        private AccessUpdate m_OnAccessUpdate;

        /// <summary>
        /// Sent to both providers and to the description query, so only rows belonging to this
        /// application are read or written.
        /// </summary>
        string m_ApplicationName;
        /// <summary>
        /// Built once in the constructor with integrated Windows authentication;
        /// RefreshRoleDescriptions opens its own connection with this string.
        /// </summary>
        string m_ConnectionString;
        /// <summary>
        /// Command timeout in seconds, passed to both providers and to the description query.
        /// </summary>
        Int32 m_CommandTimeout;

        /// <summary>
        /// Role provider used for every membership read and write made by the instance methods.
        /// </summary>
        SqlRoleProvider m_Provider;
        /// <summary>
        /// Profile provider that stores the per-user fields InDataBase, Email, Phone, Name,
        /// Description, Comment, UserId, Password and IsLocalUser.
        /// </summary>
        SqlProfileProvider m_ProfileProvider;
        Dictionary<string, UserInfo> m_Users;
        /// <summary>
        /// Cache of roles keyed by lowercase role name; it is filled only during construction, so
        /// roles created later through SetRoles do not appear here.
        /// </summary>
        Dictionary<string, RoleInfo> m_Roles;
        #endregion

        #region Private constructors

        /// <summary>
        /// Blocks parameterless construction so that an instance always has providers and a loaded
        /// cache.
        /// </summary>
        private AspSqlRoleProvider()
        { }

        #endregion

        #region Public constructors

        /// <summary>
        /// Конструктор
        /// </summary>
        public AspSqlRoleProvider(string dataSource, string catalog, string applicationName, Int32 commandTimeout)
        {
            // The instance needs a server, a catalog and an application name; a missing one fails
            // here, before any connection is attempted.
            if (String.IsNullOrEmpty(dataSource) || String.IsNullOrEmpty(catalog))
                throw new Exception("Не заданы параметры источника данных!");

            if (String.IsNullOrEmpty(applicationName))
                throw new Exception("Не задано приложение, от имени которого работает сервис!");

            m_Roles = new Dictionary<string, RoleInfo>();
            m_Users = new Dictionary<string, UserInfo>();

            m_ApplicationName = applicationName;

            m_CommandTimeout = commandTimeout;

            // No user name or password goes into the string, so the database sees the Windows
            // account the process or thread runs as.
            m_ConnectionString = 
                "Data Source=" + dataSource + ";" +
                "Initial Catalog=" + catalog + ";" +
                "Integrated Security=true";

            // Both providers get the same four settings; a provider name is required by
            // Initialize, and these settings take the place of an entry in web.config.
            m_Provider = new SqlRoleProvider();
            NameValueCollection config = new NameValueCollection();

            config.Add("description", String.Empty);
            config.Add("commandTimeout", m_CommandTimeout.ToString());
            config.Add("applicationName", applicationName);
            config.Add("connectionString", m_ConnectionString);

            m_Provider.Initialize("RentezaRoleProvider", config);

            // A new NameValueCollection is built here rather than reusing the one above.
            m_ProfileProvider = new SqlProfileProvider();

            config = new NameValueCollection();
            config.Add("description", String.Empty);
            config.Add("commandTimeout", m_CommandTimeout.ToString());
            config.Add("applicationName", applicationName);
            config.Add("connectionString", m_ConnectionString);

            m_ProfileProvider.Initialize("RentezaProfileProvider", config);

            // Loading happens only here, before the constructor returns, which is why the refresh
            // code takes no lock on the dictionaries.
            RefreshAllUsersAndRolesFromDataBase();
        }


        #endregion

        #region Public events

        /// <summary>
        /// Custom accessors give thread-safe subscription without a lock.
        /// </summary>
        public event AccessUpdate OnAccessUpdate
        {
            add
            {
                // Compare-and-swap loop: the combined delegate is stored only if the field still
                // holds the value it was built from, and the loop retries if another thread
                // changed it first.
                AccessUpdate initial = m_OnAccessUpdate;
                AccessUpdate computed;
                do
                {
                    computed = initial;
                    AccessUpdate newComputed = (AccessUpdate)Delegate.Combine(computed, value);
                    // CompareExchange returns the value it found, so the loop ends once that value
                    // equals the snapshot the new delegate was built from, meaning the swap took
                    // effect.
                    initial = Interlocked.CompareExchange(ref m_OnAccessUpdate, newComputed, computed);
                } while (initial != computed);
            }

            remove
            {
                // Same retry pattern as add, with Delegate.Remove; removing a handler that was
                // never added leaves the field unchanged.
                AccessUpdate initial = m_OnAccessUpdate;
                AccessUpdate computed;
                do
                {
                    computed = initial;
                    AccessUpdate newComputed = (AccessUpdate)Delegate.Remove(computed, value);
                    initial = Interlocked.CompareExchange(ref m_OnAccessUpdate, newComputed, computed);
                } while (initial != computed);
            }
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Список ролей системы по умолчанию
        /// </summary>
        public List<RoleInfo> Roles
        {
            get
            {
                // Returns a new list each time, so callers can sort or change it without touching
                // the cache; the RoleInfo objects themselves are shared.
                List<RoleInfo> roles = new List<RoleInfo>();

                roles.AddRange(m_Roles.Values);

                return roles;
            }
        }

        /// <summary>
        /// Список пользователей системы по умолчанию
        /// </summary>
        public List<UserInfo> Users
        {
            get
            {
                // Snapshot of the cached users as they are at the time of the call; users added
                // later do not appear in a list that was already returned.
                List<UserInfo> users = new List<UserInfo>();

                users.AddRange(m_Users.Values);

                return users;
            }
        }

        #endregion

        #region Public static functions

        /// <summary>
        /// Создать базу данных
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="catalog"></param>
        /// <param name="applicationName"></param>
        /// <param name="commandTimeout"></param>
        /// <param name="roles"></param>
        /// <param name="descriptions"></param>
        public static void CreateDataBase(string dataSource, string catalog, string applicationName, Int32 commandTimeout, string[] roles, string[] descriptions)
        {
            if (String.IsNullOrEmpty(dataSource) || String.IsNullOrEmpty(catalog))
                throw new Exception("Не заданы параметры источника данных!");
            
            if (String.IsNullOrEmpty(applicationName))
                throw new Exception("Не задано приложение, от имени которого работает сервис!");

            // Creates the ASP.NET tables and stored procedures for the profile and role-manager
            // features in the given catalog.
            SqlServices.Install(dataSource, catalog, 
                SqlFeatures.Profile |
                SqlFeatures.RoleManager);

            // With no roles given, only the schema is installed and no description update runs.
            if (roles != null && roles.Length > 0)
            {
                SqlRoleProvider role_provider = new SqlRoleProvider();
                NameValueCollection role_provider_config = new NameValueCollection();

                role_provider_config.Add("description", String.Empty);
                role_provider_config.Add("commandTimeout", commandTimeout.ToString());
                role_provider_config.Add("applicationName", applicationName);
                role_provider_config.Add("connectionString", 
                    "Data Source=" + dataSource + ";" +
                    "Initial Catalog=" + catalog + ";" +
                    "Integrated Security=SSPI;");

                role_provider.Initialize("RentezaRoleProvider", role_provider_config);

                foreach (string role in roles)
                {
                    // Empty names, names longer than 256 characters and roles that already exist
                    // are skipped, so running this again creates only the missing roles.
                    if (!String.IsNullOrEmpty(role) && role.Length <= 256 && !role_provider.RoleExists(role))
                        role_provider.CreateRole(role);
                }

                // The descriptions are written after all roles are created; if descriptions is
                // null or its length differs from roles, that call throws, but the roles created
                // above stay in place.
                UpdateRolesDescriptions(dataSource, catalog, applicationName, commandTimeout, roles, descriptions);
            }
        }

        /// <summary>
        /// Добавить роли
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="catalog"></param>
        /// <param name="applicationName"></param>
        /// <param name="commandTimeout"></param>
        /// <param name="roles"></param>
        public static void SetRoles(string dataSource, string catalog, string applicationName, Int32 commandTimeout, string[] roles, string[] descriptions)
        {
            if (String.IsNullOrEmpty(dataSource) || String.IsNullOrEmpty(catalog))
                throw new Exception("Не заданы параметры источника данных!");

            if (String.IsNullOrEmpty(applicationName))
                throw new Exception("Не задано приложение, от имени которого работает сервис!");

            // Same steps as CreateDataBase without the schema install, so the catalog must already
            // hold the ASP.NET tables.
            if (roles != null && roles.Length > 0)
            {
                SqlRoleProvider role_provider = new SqlRoleProvider();
                NameValueCollection role_provider_config = new NameValueCollection();

                role_provider_config.Add("description", String.Empty);
                role_provider_config.Add("commandTimeout", commandTimeout.ToString());
                role_provider_config.Add("applicationName", applicationName);
                role_provider_config.Add("connectionString",
                    "Data Source=" + dataSource + ";" +
                    "Initial Catalog=" + catalog + ";" +
                    "Integrated Security=SSPI;");

                role_provider.Initialize("RentezaRoleProvider", role_provider_config);

                foreach (string role in roles)
                {
                    // Existing roles are left alone here, yet the call below still overwrites
                    // their descriptions.
                    if (!String.IsNullOrEmpty(role) && role.Length <= 256 && !role_provider.RoleExists(role))
                        role_provider.CreateRole(role);
                }

                UpdateRolesDescriptions(dataSource, catalog, applicationName, commandTimeout, roles, descriptions);
            }
        }

        /// <summary>
        /// Удалить роли
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="catalog"></param>
        /// <param name="applicationName"></param>
        /// <param name="commandTimeout"></param>
        /// <param name="roles"></param>
        public static void RemoveRoles(string dataSource, string catalog, string applicationName, Int32 commandTimeout, string[] roles)
        {
            if (String.IsNullOrEmpty(dataSource) || String.IsNullOrEmpty(catalog))
                throw new Exception("Не заданы параметры источника данных!");

            if (String.IsNullOrEmpty(applicationName))
                throw new Exception("Не задано приложение, от имени которого работает сервис!");
            

            // Deletes roles in place of creating them; names are checked by the same length and
            // emptiness rules as above.
            if (roles != null && roles.Length > 0)
            {
                SqlRoleProvider role_provider = new SqlRoleProvider();
                NameValueCollection role_provider_config = new NameValueCollection();
                
                role_provider_config.Add("description", String.Empty);
                role_provider_config.Add("commandTimeout", commandTimeout.ToString());
                role_provider_config.Add("applicationName", applicationName);
                role_provider_config.Add("connectionString",
                    "Data Source=" + dataSource + ";" +
                    "Initial Catalog=" + catalog + ";" +
                    "Integrated Security=SSPI;");

                role_provider.Initialize("RentezaRoleProvider", role_provider_config);

                foreach (string role in roles)
                {
                    // Passing false lets DeleteRole remove a role even when users are still
                    // assigned to it.
                    if (!String.IsNullOrEmpty(role) && role.Length <= 256 && role_provider.RoleExists(role))
                        role_provider.DeleteRole(role, false);
                }
            }
        }

        public static string GetCurrentUserName()
        {
            // Throws when no Windows identity can be found, because GetCurrentWindowsIdentity
            // wraps that case in an Exception.
            WindowsIdentity identity = GetCurrentWindowsIdentity();

            if (identity == null)
                return String.Empty;

            string userLogin = identity.Name;

            // Lowercased so the result matches the keys used in m_Users.
            userLogin = userLogin.ToLower();

            if (!userLogin.Contains("@"))
                return userLogin;
            
            string[] items = userLogin.Split(new char[] { '@', '.' });

            userLogin = items[1] + "\\" + items[0];

            return userLogin;
        }

        public static string GetSessionId()
        {
            // OperationContext.Current is set only while a WCF operation is running, and SessionId
            // is null when the binding has no session.
            OperationContext context = OperationContext.Current;
            
            return context.SessionId;
        }

        #endregion

        #region Public functions

        public RoleInfo GetRole(string id)
        {
            RoleInfo roleInfo = null;

            // Role keys are stored lowercase, so a lookup by "Admin" finds the role stored under
            // "admin"; returns null for an unknown name.
            string key = id.ToLower();

            m_Roles.TryGetValue(key, out roleInfo);
            
            return roleInfo;
        }

        public ADUserInfo GetCurretUser()
        {
            WindowsIdentity identity = GetCurrentWindowsIdentity();

            // Only the identity name comes from the caller; every other constructor argument here
            // is a constant.
            return new ADUserInfo(identity.Name, "1", "1", String.Empty, String.Empty, false);
        }

        public UserInfo GetUserByLogin(string login)
        {
            try
            {
                // Empty or null input is rejected and then rewrapped by the catch below as a
                // general Exception.
                if (String.IsNullOrEmpty(login))            throw new ArgumentNullException("id");
                
                string domain = String.Empty;
                string username = String.Empty;

                login = login.ToLower();

                if (login.Contains("\\"))
                {
                    string[] items = login.Split(new char[] { '\\' });
                    domain = items[0];
                    username = items[1];

                    login = domain + "\\" + username;
                }
                else
                    if (login.Contains("@"))
                    {
                        string[] items = login.Split(new char[] { '@', '.' });
                        domain = items[1];
                        username = items[0];

                        login = domain + "\\" + username;
                    }

                UserInfo userInfo = null;

                // Returns null when the login is not cached; this method does not query the
                // database.
                m_Users.TryGetValue(login, out userInfo);

                return userInfo;
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка в при получении пользователя", e);
            }
        }

        public UserInfo GetUserById(Int32 id)
        {
            try
            {
                // Linear scan under the shared lock; it returns the first user with a matching id
                // and null when none matches.
                lock (m_Users)
                {
                    foreach (KeyValuePair<string, UserInfo> user in m_Users)
                    {
                        if (user.Value.UserId.Equals(id))
                        {
                            return user.Value;                         
                        }
                    }
                }

                return null;
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка при получении пользователя", e);
            }
        }




        public void AddUser(ADUserInfo user)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            string userLogin = user.PathName.ToLower();

            // SetUser creates the user when the key is new and otherwise updates only these two
            // fields.
            SetUser(userLogin,
                new string[] { "name", "description" },
                new object[] { user.Name, user.Description });
        }

        public void AddUserToRole(UserInfo user, RoleInfo role)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            if (role == null)
                throw new ArgumentNullException("role");

            // A role missing from the database is ignored silently, with no exception and no
            // event.
            if (!m_Provider.RoleExists(role.Name))
                return;

            try
            {
                bool changed = false;

                // The membership check and the add run under one lock so that two threads cannot
                // both add the same membership.
                lock (m_Users)
                {
                    // Checks the database rather than the cached role list, so a stale cache
                    // cannot cause a duplicate insert.
                    if (!m_Provider.IsUserInRole(user.UserLogin, role.Name))
                    {
                        m_Provider.AddUsersToRoles(new string[] { user.UserLogin }, new string[] { role.Name });

                        user.AddRole(role);

                        changed = true;
                    }
                }

                // The event is raised only when a membership was actually added, and outside the
                // lock so that handlers cannot block other callers.
                if (changed)
                {
                    try
                    {
                        // Handler exceptions are swallowed, so a failing subscriber never undoes
                        // or reports on the database change.
                        if (m_OnAccessUpdate != null)
                        {
                            m_OnAccessUpdate(new List<AccessChange>() { new AccessChange(user.UserLogin) });
                        }
                    }
                    catch
                    { }
                }
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка при попытке присвоить роль " + role.Name + " пользователю " + user.UserLogin + ".", e);
            }
        }

        public void AddUsersToRole(List<UserInfo> users, RoleInfo role)
        {
            if (users == null)
                throw new ArgumentNullException("users");

            if (role == null)
                throw new ArgumentNullException("role");

            if (!m_Provider.RoleExists(role.Name))
                return;

            // Each user goes through AddUserToRole and raises its own event; a failure for one
            // user is ignored and the loop goes on with the next.
            foreach (UserInfo user in users)
            {
                try
                {
                    AddUserToRole(user, role);
                }
                catch
                { }
            }
        }

        public void AddUserToRoles(UserInfo user, List<RoleInfo> roles)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            if (roles == null)
                throw new ArgumentNullException("roles");

            
            try
            {
                // All additions for this user are gathered so that handlers get one call with one
                // entry per role added, each entry naming the same login.
                List<AccessChange> changes = new List<AccessChange>();

                foreach (var role in roles)
                {
                    try
                    {
                        // Unknown roles are skipped; an error on one role is swallowed by the
                        // inner catch and the remaining roles are still tried.
                        if (!m_Provider.RoleExists(role.Name))
                            continue;

                        lock (m_Users)
                        {
                            if (!m_Provider.IsUserInRole(user.UserLogin, role.Name))
                            {
                                m_Provider.AddUsersToRoles(new string[] { user.UserLogin }, new string[] { role.Name });

                                user.AddRole(role);

                                changes.Add(new AccessChange(user.UserLogin));
                            }
                        }
                    }
                    catch
                    { }
                }

                if (changes.Count > 0)
                {
                    try
                    {
                        if (m_OnAccessUpdate != null)
                        {
                            m_OnAccessUpdate(changes);
                        }
                    }
                    catch
                    { }
                }

            }
            catch (Exception e)
            {
                throw new Exception("Ошибка при попытке присвоить роли пользователю " + user.UserLogin + ".", e);
            }
        }

        /// <summary>
        /// Derives an id from the login and probes upward until it finds one that no cached user
        /// has; the caller must add the user to m_Users afterwards, or a second call can hand out
        /// the same id.
        /// </summary>
        private Int32 GenerateUserId(string userLogin)
        {
            int? userId = null;

            string newId = String.Format("{0}{1}", userLogin.Substring(userLogin.IndexOf('\\') + 1), userLogin);

            int id = newId.GetHashCode();

            lock (m_Users)
            {
                // Each pass scans all users; a collision moves the candidate up by one and starts
                // the scan again, so n taken ids in a row cost about n full scans.
                while (!userId.HasValue)
                {
                    bool haveUser = false;

                    foreach (var user in m_Users)
                    {
                        if (user.Value.UserId.Equals(id))
                        {
                            // At Int32.MaxValue the candidate wraps to 1; a negative hash simply
                            // climbs upward from that negative value.
                            if (id < Int32.MaxValue)
                                id++;
                            else
                                id = 1;

                            haveUser = true;

                            break;
                        }
                    }

                    if (!haveUser)
                    {
                        userId = id;
                    }
                }
            }

            return userId.Value;
        }

        /// <summary>
        /// Creates or updates a user's profile and role set from name/value pairs; recognized names
        /// are email, phone, name, description, comment, userid, roles, password and islocaluser,
        /// matched without regard to case, and unknown names are ignored.
        /// </summary>
        public void SetUser(string id, string[] paramNames, object[] paramValues)
        {
            if (String.IsNullOrEmpty(id))
                throw new ArgumentNullException("id");

            if (paramNames == null)
                throw new ArgumentNullException("paramNames");

            if (paramValues == null)
                throw new ArgumentNullException("paramValues");

            // Names and values are paired by index, so the arrays must be the same length.
            if (paramNames.Length != paramValues.Length)
                throw new Exception("paramNames.Count != paramValues.Count");


            // Lowercased so it matches the cache key; the same lowercased id becomes the profile
            // user name.
            id = id.ToLower();
            
            UserInfo user = null;

            // Existing user branch: the full profile is rebuilt from cached values and the
            // supplied pairs replace individual fields.
            if (m_Users.TryGetValue(id, out user))
            {
                try
                {
                    // By default the target role set equals the current one, so the diff further
                    // down changes nothing unless a "roles" entry is supplied.
                    HashSet<string> _roles = new HashSet<string>(user.Roles.Select(r => r.Name.ToLower()));

                    // SettingsContext tells the profile provider which user to save and that the
                    // user is authenticated rather than anonymous.
                    SettingsContext context = new SettingsContext();

                    context.Add("UserName", id);
                    context.Add("IsAuthenticated", true);

                    SettingsPropertyValueCollection collection = new SettingsPropertyValueCollection();

                    //Создаем свойства и задаем значения

                    SettingsProperty prop;
                    SettingsPropertyValue val;

                    // InDataBase is always written as true; the refresh code reads the other
                    // profile fields only when this flag is set.
                    prop = new SettingsProperty("InDataBase");
                    prop.PropertyType = typeof(Boolean);
                    val = new SettingsPropertyValue(prop);
                    val.PropertyValue = true;
                    collection.Add(val);

                    prop = new SettingsProperty("Email");
                    prop.PropertyType = typeof(string);
                    val = new SettingsPropertyValue(prop);
                    val.PropertyValue = user.Email;
                    collection.Add(val);

                    prop = new SettingsProperty("Phone");
                    prop.PropertyType = typeof(string);
                    val = new SettingsPropertyValue(prop);
                    val.PropertyValue = user.Phone;
                    collection.Add(val);

                    prop = new SettingsProperty("Name");
                    prop.PropertyType = typeof(string);
                    val = new SettingsPropertyValue(prop);
                    val.PropertyValue = user.Name;
                    collection.Add(val);

                    prop = new SettingsProperty("Description");
                    prop.PropertyType = typeof(string);
                    val = new SettingsPropertyValue(prop);
                    val.PropertyValue = user.Description;
                    collection.Add(val);

                    prop = new SettingsProperty("Comment");
                    prop.PropertyType = typeof(string);
                    val = new SettingsPropertyValue(prop);
                    val.PropertyValue = user.Comment;
                    collection.Add(val);

                    // UserId is stored in the profile as a string and turned back into an Int32 on
                    // load.
                    prop = new SettingsProperty("UserId");
                    prop.PropertyType = typeof(string);
                    val = new SettingsPropertyValue(prop);
                    val.PropertyValue = user.UserId.ToString();
                    collection.Add(val);

                    prop = new SettingsProperty("Password");
                    prop.PropertyType = typeof(string);
                    val = new SettingsPropertyValue(prop);
                    val.PropertyValue = user.Password;
                    collection.Add(val);

                    prop = new SettingsProperty("IsLocalUser");
                    prop.PropertyType = typeof(Boolean);
                    val = new SettingsPropertyValue(prop);
                    val.PropertyValue = user.IsLocalUser;
                    collection.Add(val);


                    //Задаем сырые значения свойств для обновления пользователя

                    for (Int32 i = 0; i < paramNames.Length; i++)
                    {
                        // First pass copies the raw values into the profile collection; an entry
                        // with an empty name is skipped.
                        if (!String.IsNullOrEmpty(paramNames[i]))
                        {
                            switch (paramNames[i].ToLower())
                            {
                                case "email":
                                    collection["Email"].PropertyValue = paramValues[i];
                                    break;

                                case "phone":
                                    collection["Phone"].PropertyValue = paramValues[i];
                                    break;

                                case "name":
                                    collection["Name"].PropertyValue = paramValues[i];
                                    break;

                                case "description":
                                    collection["Description"].PropertyValue = paramValues[i];
                                    break;

                                case "comment":
                                    collection["Comment"].PropertyValue = paramValues[i];
                                    break;

                                case "userid":
                                    collection["UserId"].PropertyValue = paramValues[i];
                                    break;

                                // A "roles" value must be a string array; any other type is
                                // ignored, and the current roles stay as the target.
                                case "roles":
                                    string[] roles = paramValues[i] as string[];

                                    if (roles == null)
                                        break;
                                    
                                    // The supplied list fully replaces the target set: roles left
                                    // out of it will be removed below.
                                    _roles = new HashSet<string>();

                                    foreach (string r in roles)
                                        _roles.Add(r.ToLower());

                                    break;

                                case "password":
                                    collection["Password"].PropertyValue = paramValues[i];
                                    break;

                                case "islocaluser":
                                    collection["IsLocalUser"].PropertyValue = paramValues[i];
                                    break;

                                default:
                                    break;
                            }
                        }
                    }

                    // The profile is saved before the cache is touched, so a save failure leaves
                    // the cached user unchanged.
                    m_ProfileProvider.SetPropertyValues(context, collection);

                    //Задаем типизированные значения свойств для обновления в кеше и возможного обновления ролей пользователя

                    for (Int32 i = 0; i < paramNames.Length; i++)
                    {
                        // Second pass copies the typed values into the cached user; the ToString
                        // and cast calls here mean a null value or a value of the wrong type
                        // throws and is rewrapped by the outer catch.
                        switch (paramNames[i].ToLower())
                        {
                            case "email":
                                user.Email = paramValues[i].ToString();
                                break;

                            case "phone":
                                user.Phone = paramValues[i].ToString();
                                break;

                            case "name":
                                user.Name = paramValues[i].ToString();
                                break;

                            case "description":
                                user.Description = paramValues[i].ToString();
                                break;

                            case "comment":
                                user.Comment = paramValues[i].ToString();
                                break;

                            case "userid":
                                // Convert.ToInt32 accepts both an int and a numeric string,
                                // matching how UserId is stored.
                                user.UserId = Convert.ToInt32(paramValues[i]);
                                break;

                            case "password":
                                user.Password = (String)paramValues[i];
                                break;

                            case "islocaluser":
                                user.IsLocalUser = (Boolean)paramValues[i];
                                break;

                            default:
                                break;
                        }
                    }

                    // Works on a copy of the role list so that the RemoveRole and AddRole calls
                    // below do not change the sequence being read.
                    RoleInfo[] roleInfos = user.Roles.ToArray();

                    List<RoleInfo> rolesToRemove = new List<RoleInfo>();
                    List<RoleInfo> rolesToAdd = new List<RoleInfo>();

                    HashSet<string> existingRoles = new HashSet<string>();

                    foreach (RoleInfo roleInfo in roleInfos)
                    {
                        existingRoles.Add(roleInfo.Name.ToLower());

                        // Example: current Admin and Reader with target {reader, writer} puts
                        // Admin in the remove list; Reader stays.
                        if (!_roles.Contains(roleInfo.Name.ToLower()))
                            rolesToRemove.Add(roleInfo);
                    }

                    foreach (string _role in _roles)
                    {
                        // Continuing the example, writer is added only if it is a role in m_Roles;
                        // names that are not cached are dropped.
                        if (!existingRoles.Contains(_role) && m_Roles.ContainsKey(_role))
                            rolesToAdd.Add(m_Roles[_role]);
                    }

                    // The cache is changed first and the database afterwards, so if a provider
                    // call fails the cached roles can differ from the database until the next
                    // load.
                    lock (m_Users)
                    {
                        String[] removedRoles = new String[rolesToRemove.Count];
                        String[] addedRoles = new String[rolesToAdd.Count];

                        for (Int32 i = 0; i < rolesToRemove.Count; i++)
                        {
                            removedRoles[i] = rolesToRemove[i].Name;
                            
                            user.RemoveRole(rolesToRemove[i]);
                        }

                        for (Int32 i = 0; i < rolesToAdd.Count; i++)
                        {
                            addedRoles[i] = rolesToAdd[i].Name;

                            user.AddRole(rolesToAdd[i]);
                        }

                        // Database failures here are swallowed; the cache change and the event
                        // below still go ahead.
                        if (addedRoles.Length > 0)
                        {
                            try
                            {
                                m_Provider.AddUsersToRoles(new string[] { user.UserLogin }, addedRoles);
                            }
                            catch
                            {}
                        }

                        // Removal follows addition; both calls use a single-element user array
                        // with this user's UserLogin.
                        if (removedRoles.Length > 0)
                        {
                            try
                            {
                                m_Provider.RemoveUsersFromRoles(new string[] { user.UserLogin }, removedRoles);
                            }
                            catch
                            {}
                        }
                    }

                    // The event uses the lowercased id rather than UserLogin.
                    try
                    {
                        if (m_OnAccessUpdate != null)
                        {
                            m_OnAccessUpdate(new List<AccessChange>() { new AccessChange(id) });
                        }
                    }
                    catch
                    { }
                }
                catch (Exception e)
                {
                    throw new Exception("Ошибка при внесении свойств для пользователя " + id + ".", e);
                }
            }
            else
            {
                // New user branch: the profile starts with empty fields, a generated id and
                // IsLocalUser false.
                try
                {
                    SettingsContext context = new SettingsContext();

                    context.Add("UserName", id);
                    context.Add("IsAuthenticated", true);

                    SettingsPropertyValueCollection collection = new SettingsPropertyValueCollection();

                    //Создаем свойства и задаем значения

                    SettingsProperty prop;
                    SettingsPropertyValue val;

                    prop = new SettingsProperty("InDataBase");
                    prop.PropertyType = typeof(Boolean);
                    val = new SettingsPropertyValue(prop);
                    val.PropertyValue = true;
                    collection.Add(val);

                    prop = new SettingsProperty("Email");
                    prop.PropertyType = typeof(string);
                    val = new SettingsPropertyValue(prop);
                    val.PropertyValue = String.Empty;
                    collection.Add(val);

                    prop = new SettingsProperty("Phone");
                    prop.PropertyType = typeof(string);
                    val = new SettingsPropertyValue(prop);
                    val.PropertyValue = String.Empty;
                    collection.Add(val);

                    prop = new SettingsProperty("Name");
                    prop.PropertyType = typeof(string);
                    val = new SettingsPropertyValue(prop);
                    val.PropertyValue = String.Empty;
                    collection.Add(val);

                    prop = new SettingsProperty("Description");
                    prop.PropertyType = typeof(string);
                    val = new SettingsPropertyValue(prop);
                    val.PropertyValue = String.Empty;
                    collection.Add(val);

                    prop = new SettingsProperty("Comment");
                    prop.PropertyType = typeof(string);
                    val = new SettingsPropertyValue(prop);
                    val.PropertyValue = String.Empty;
                    collection.Add(val);

                    prop = new SettingsProperty("UserId");
                    prop.PropertyType = typeof(string);
                    val = new SettingsPropertyValue(prop);
                    // The new id is generated before this user is in the cache, so GenerateUserId
                    // checks it only against existing users.
                    Int32 userId = GenerateUserId(id);
                    val.PropertyValue = userId.ToString();
                    collection.Add(val);

                    prop = new SettingsProperty("Password");
                    prop.PropertyType = typeof(string);
                    val = new SettingsPropertyValue(prop);
                    val.PropertyValue = String.Empty;
                    collection.Add(val);

                    prop = new SettingsProperty("IsLocalUser");
                    prop.PropertyType = typeof(Boolean);
                    val = new SettingsPropertyValue(prop);
                    val.PropertyValue = false;
                    collection.Add(val);


                    //Создаем пользователя

                    user = new UserInfo(id, userId, String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, true, false);

                    // With no "roles" entry the new user gets no roles.
                    String[] roles = new String[0];

                    //Задаем типизированные значения свойств для запуска обновления и возможного обновления ролей пользователя

                    for (Int32 i = 0; i < paramNames.Length; i++)
                    {
                        // This loop has no "userid" case, so a supplied id is ignored for a new
                        // user and the generated one stays.
                        switch (paramNames[i].ToLower())
                        {
                            case "email":
                                // A chained assignment sets the cached field and the profile value
                                // in one statement, keeping both the same.
                                collection["Email"].PropertyValue = 
                                    user.Email = paramValues[i].ToString();
                                break;

                            case "phone":
                                collection["Phone"].PropertyValue =
                                     user.Phone = paramValues[i].ToString();
                                break;

                            case "name":
                                collection["Name"].PropertyValue = 
                                    user.Name = paramValues[i].ToString();
                                break;

                            case "description":
                                collection["Description"].PropertyValue = 
                                    user.Description = paramValues[i].ToString();
                                break;

                            case "comment":
                                collection["Comment"].PropertyValue =
                                     user.Comment = paramValues[i].ToString();
                                break;

                            // Roles are only collected here and are applied after the user is
                            // saved and cached.
                            case "roles":
                                string[] _roles = paramValues[i] as string[];

                                if (_roles == null)
                                    break;

                                roles = _roles;

                                break;

                            case "password":
                                collection["Password"].PropertyValue =
                                    user.Password = (String)paramValues[i];
                                break;

                            case "islocaluser":
                                collection["IsLocalUser"].PropertyValue = 
                                    user.IsLocalUser = (Boolean)paramValues[i];
                                break;

                            default:
                                break;
                        }
                    }

                    // Saved before caching: if this throws, the user is not added to m_Users.
                    m_ProfileProvider.SetPropertyValues(context, collection);

                    // m_Users.Add throws if another thread cached the same id after the
                    // TryGetValue above; the outer catch then wraps that error.
                    lock (m_Users)
                    {
                        m_Users.Add(id, user);
                    }

                    List<RoleInfo> rolesToAdd = new List<RoleInfo>();

                    // Role names are lowercased for the lookup and names missing from m_Roles are
                    // skipped, so only known roles reach the provider.
                    foreach (string r in roles)
                    {
                        string _role = r.ToLower();

                        if (m_Roles.ContainsKey(_role))
                            rolesToAdd.Add(m_Roles[_role]);
                    }

                    // As in the update branch, the cache is updated first and a failed
                    // AddUsersToRoles is ignored.
                    lock (m_Users)
                    {
                        String[] addedRoles = new String[rolesToAdd.Count];

                        for (Int32 i = 0; i < rolesToAdd.Count; i++)
                        {
                            addedRoles[i] = rolesToAdd[i].Name;

                            user.AddRole(rolesToAdd[i]);
                        }

                        if (addedRoles.Length > 0)
                        {
                            try
                            {
                                m_Provider.AddUsersToRoles(new string[] { user.UserLogin }, addedRoles);
                            }
                            catch
                            { }
                        }
                    }

                    // One notification is raised for the new user whether or not any roles were
                    // assigned.
                    try
                    {
                        if (m_OnAccessUpdate != null)
                        {
                            m_OnAccessUpdate(new List<AccessChange>() { new AccessChange(user.UserLogin) });
                        }
                    }
                    catch
                    { }
                }
                catch (Exception e)
                {
                    throw new Exception("Ошибка при внесении пользователя в базу данных", e);
                }
            }
        }

        public void RemoveUserFromRole(UserInfo user, RoleInfo role)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            if (role == null)
                throw new ArgumentNullException("role");

            try
            {
                // A role missing from the database returns without raising an event.
                if (!m_Provider.RoleExists(role.Name))
                    return;

                lock (m_Users)
                {
                    // The database row is removed only if the user is in the role; the cache is
                    // cleared either way.
                    if (m_Provider.IsUserInRole(user.UserLogin, role.Name))
                    {
                        m_Provider.RemoveUsersFromRoles(new string[] { user.UserLogin }, new string[] { role.Name });
                    }

                    // Runs even when the database had no such membership, so the cache always ends
                    // up without the role.
                    user.RemoveRole(role);
                }

                // Unlike AddUserToRole, the event is raised even when nothing changed in the
                // database.
                try
                {
                    if (m_OnAccessUpdate != null)
                    {
                        m_OnAccessUpdate(new List<AccessChange>() { new AccessChange(user.UserLogin) });
                    }
                }
                catch
                { }
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка при удалении пользователя " + user.UserLogin + " из роли " + role.Name + ".", e);
            }
        }

        public void RemoveUsersFromRole(List<UserInfo> users, RoleInfo role)
        {
            if (users == null)
                throw new ArgumentNullException("users");

            if (role == null)
                throw new ArgumentNullException("role");

            if (!m_Provider.RoleExists(role.Name))
                return;

            List<AccessChange> changes = new List<AccessChange>();

            foreach (UserInfo user in users)
            {
                if (user != null)
                {
                    try
                    {
                        // The role is checked again for each user; a null user or any error for
                        // one user is skipped.
                        if (!m_Provider.RoleExists(role.Name))
                            continue;

                        lock (m_Users)
                        {
                            if (m_Provider.IsUserInRole(user.UserLogin, role.Name))
                            {
                                m_Provider.RemoveUsersFromRoles(new string[] { user.UserLogin }, new string[] { role.Name });
                            }

                            user.RemoveRole(role);

                            // Every processed user adds an entry, so handlers get one call listing
                            // each user.
                            changes.Add(new AccessChange(user.UserLogin));
                        }
                    }
                    catch
                    { }
                }
            }

            if (changes.Count > 0)
            {
                try
                {
                    if (m_OnAccessUpdate != null)
                    {
                        m_OnAccessUpdate(changes);
                    }
                }
                catch
                { }
            }
        }

        public void RemoveUserFromRoles(UserInfo user, List<RoleInfo> roles)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            if (roles == null)
                throw new ArgumentNullException("role");

            try
            {
                bool changed = false;

                foreach (var role in roles)
                {
                    try
                    {
                        if (!m_Provider.RoleExists(role.Name))
                            continue;

                        lock (m_Users)
                        {
                            if (m_Provider.IsUserInRole(user.UserLogin, role.Name))
                            {
                                m_Provider.RemoveUsersFromRoles(new string[] { user.UserLogin }, new string[] { role.Name });
                            }

                            user.RemoveRole(role);

                            // Set for every role that exists in the database, even when the user
                            // was not a member of it.
                            changed = true;
                        }
                    }
                    catch
                    { }
                }

                try
                {
                    if (changed && m_OnAccessUpdate != null)
                    {
                        m_OnAccessUpdate(new List<AccessChange>() { new AccessChange(user.UserLogin) });
                    }
                }
                catch
                { }
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка при удалении пользователя " + user.UserLogin + " из ролей.", e);
            }
        }

        public void RemoveUser(UserInfo user)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            try
            {
                // Lowercased so the string overload finds the cache key.
                string userLogin = user.UserLogin.ToLower();

                RemoveUser(userLogin);
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка при удалении пользователя " + user.UserLogin + " из базы данных.", e);
            }
        }

        public void RemoveUser(string id)
        {
            UserInfo user = null;

            // A null id throws NullReferenceException here, before any work is done.
            id = id.ToLower();

            // An id that is not cached is a no-op: no database call and no event.
            if (m_Users.TryGetValue(id, out user))
            {
                List<RoleInfo> removedRoles = new List<RoleInfo>();

                // A copy is passed so the removals work on a fixed list of roles rather than one
                // that changes as roles are removed from the user.
                removedRoles.AddRange(user.Roles);
                
                RemoveUserFromRoles(user, removedRoles);

                // The profile row goes after the memberships; with the profile gone, the next load
                // of the cache will not list this user.
                m_ProfileProvider.DeleteProfiles(new string[] { user.UserLogin });

                // The flag is cleared on the object itself, which callers holding a reference to
                // it will still see.
                user.InDataBase = false;

                lock (m_Users)
                {
                    if (m_Users.ContainsKey(id))
                        m_Users.Remove(id);
                }
                
                try
                {
                    if (m_OnAccessUpdate != null)
                    {
                        // When the user had roles, handlers get two notifications: one from
                        // RemoveUserFromRoles and this one.
                        m_OnAccessUpdate(new List<AccessChange>() { new AccessChange(id) });
                    }
                }
                catch
                { }
            }
        }

        public bool IsCurrentUserInRole(RoleInfo role)
        {
            if (role == null)
                throw new ArgumentNullException("role");

            string userLogin = String.Empty;

            try
            {
                // The current Windows identity is used instead of any cached user, so this works
                // for users not yet in the cache.
                userLogin = GetCurrentWindowsIdentity().Name;

                string domain = String.Empty;
                string username = String.Empty;

                userLogin = userLogin.ToLower();

                // Unlike GetUserByLogin, a login with neither '@' nor '\' is rejected here,
                // because a domain is required.
                if (!userLogin.Contains("@"))
                {
                    if (!userLogin.Contains("\\"))
                        throw new Exception("Пользователь '" + userLogin + "' должен быть доменным и домен нужно указать!");

                    string[] items = userLogin.Split(new char[] { '\\' });
                    domain = items[0];
                    username = items[1];
                }
                else
                {
                    string[] items = userLogin.Split(new char[] { '@', '.' });
                    domain = items[1];
                    username = items[0];
                }

                userLogin = domain + "\\" + username;

                // Asks the database directly, so the answer reflects changes that the cache may
                // not show.
                return m_Provider.IsUserInRole(userLogin, role.Name);
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка при проверке роли " + role.Name + " для текущего пользователя " + userLogin + ".", e);
            }
        }

        public bool IsUserInRole(UserInfo user, RoleInfo role)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            if (role == null)
                throw new ArgumentNullException("role");

            try
            {
                // Also a direct database check, using the user's stored UserLogin as it is.
                return m_Provider.IsUserInRole(user.UserLogin, role.Name);
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка при проверке роли " + role.Name + " для пользователя " + user.UserLogin + ".", e);
            }
        }

        #endregion

        #region Private functions

        private void RefreshAllUsersAndRolesFromDataBase()
        {
            try
            {
                // Each role name is cached under its lowercase key with an empty description; a
                // name already present keeps its existing object.
                string[] roles = m_Provider.GetAllRoles();

                if (roles != null)
                {
                    foreach (string roleName in roles)
                    {
                        RoleInfo roleInfo = null;

                        string key = roleName.ToLower();

                        if (!m_Roles.TryGetValue(key, out roleInfo))
                        {
                            roleInfo = new RoleInfo(roleName, String.Empty);
                            m_Roles.Add(key, roleInfo);
                        }
                    }
                }

                // Descriptions are filled in after every role is cached; errors in that step are
                // swallowed, so roles can stay without descriptions.
                RefreshRoleDescriptions(m_Roles.Values.ToArray());

                Int32 total = 0;
                // Page index 0 with page size Int32.MaxValue asks for every profile, anonymous or
                // authenticated, in one call.
                ProfileInfoCollection profiles = m_ProfileProvider.GetAllProfiles(ProfileAuthenticationOption.All, 0, Int32.MaxValue, out total);

                foreach (ProfileInfo profileInfo in profiles)
                {
                    try
                    {
                        // Profile names go through the same normalization as GetUserByLogin so the
                        // keys match later lookups.
                        string userLogin = profileInfo.UserName.ToLower();
                        
                        string domain = String.Empty;
                        string username = String.Empty;

                        if (userLogin.Contains("\\"))
                        {
                            string[] items = userLogin.Split(new char[] { '\\' });
                            domain = items[0];
                            username = items[1];

                            userLogin = domain + "\\" + username;
                        }
                        else
                            if (userLogin.Contains("@"))
                            {
                                string[] items = userLogin.Split(new char[] { '@', '.' });
                                domain = items[1];
                                username = items[0];

                                userLogin = domain + "\\" + username;
                            }

                        UserInfo user;

                        if (!m_Users.TryGetValue(userLogin, out user))
                        {
                            // A generated id is used until the stored UserId is read below.
                            user = new UserInfo(userLogin, GenerateUserId(userLogin), String.Empty, String.Empty, String.Empty, String.Empty, String.Empty, false, false);

                            SettingsContext context = new SettingsContext();

                            context.Add("UserName", userLogin);
                            // IsAuthenticated follows the profile's anonymous flag so the provider
                            // reads the right profile row.
                            context.Add("IsAuthenticated", !profileInfo.IsAnonymous);

                            SettingsPropertyCollection collection = new SettingsPropertyCollection();

                            collection.Add(new SettingsProperty("InDataBase"));
                            collection.Add(new SettingsProperty("Email"));
                            collection.Add(new SettingsProperty("Phone"));
                            collection.Add(new SettingsProperty("Name"));
                            collection.Add(new SettingsProperty("Description"));
                            collection.Add(new SettingsProperty("Comment"));
                            collection.Add(new SettingsProperty("UserId"));
                            collection.Add(new SettingsProperty("Password"));
                            collection.Add(new SettingsProperty("IsLocalUser"));

                            SettingsPropertyValueCollection svalues = m_ProfileProvider.GetPropertyValues(context, collection);

                            SettingsPropertyValue spvalue = svalues["InDataBase"];

                            // Profiles that lack the InDataBase flag, or have it false, still
                            // enter the cache, but with empty fields.
                            if (spvalue != null && spvalue.SerializedValue != null)
                            {
                                Boolean inDataBase = Convert.ToBoolean(spvalue.SerializedValue);

                                if (inDataBase)
                                {
                                    user.InDataBase = true;


                                    spvalue = svalues["Email"];
                                    if (spvalue != null && spvalue.SerializedValue != null)
                                    {
                                        user.Email = spvalue.SerializedValue.ToString();
                                    }

                                    spvalue = svalues["Phone"];
                                    if (spvalue != null && spvalue.SerializedValue != null)
                                    {
                                        user.Phone = spvalue.SerializedValue.ToString();
                                    }

                                    spvalue = svalues["Name"];
                                    if (spvalue != null && spvalue.SerializedValue != null)
                                    {
                                        user.Name = spvalue.SerializedValue.ToString();
                                    }

                                    spvalue = svalues["Description"];
                                    if (spvalue != null && spvalue.SerializedValue != null)
                                    {
                                        user.Description = spvalue.SerializedValue.ToString();
                                    }

                                    spvalue = svalues["Comment"];
                                    if (spvalue != null && spvalue.SerializedValue != null)
                                    {
                                        user.Comment = spvalue.SerializedValue.ToString();
                                    }

                                    spvalue = svalues["UserId"];
                                    if (spvalue != null && spvalue.SerializedValue != null)
                                    {
                                        // The stored id replaces the generated one, so ids saved
                                        // by SetUser survive a reload.
                                        user.UserId = Convert.ToInt32(spvalue.SerializedValue);
                                    }

                                    spvalue = svalues["Password"];
                                    if (spvalue != null && spvalue.SerializedValue != null)
                                    {
                                        user.Password = spvalue.SerializedValue.ToString();
                                    }

                                    spvalue = svalues["IsLocalUser"];
                                    if (spvalue != null && spvalue.SerializedValue != null)
                                    {
                                        user.IsLocalUser = Convert.ToBoolean(spvalue.SerializedValue);
                                    }
                                }
                            }

                            // Any exception for a single profile skips only that profile; the rest
                            // still load.
                            m_Users.Add(userLogin, user);
                        }
                    }
                    catch
                    { }
                }

                foreach (KeyValuePair<string, RoleInfo> roleItem in m_Roles)
                {
                    try
                    {
                        // Asks the provider for the members of each role by its lowercase key.
                        string[] usersLogins = m_Provider.GetUsersInRole(roleItem.Key);

                        foreach (string login in usersLogins)
                        {
                            // Members without a cached profile are not linked, since
                            // GetUserByLogin returns null for them.
                            UserInfo userInfo = GetUserByLogin(login);

                            if (userInfo != null)
                            {
                                roleItem.Value.AddUser(userInfo);
                            }
                        }
                    }
                    catch
                    { }
                }
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка при запросе всех пользователей из базы данных.", e);
            }
        }

        /// <summary>
        /// Finds the caller's WindowsIdentity: inside ASP.NET from the HTTP context, elsewhere from
        /// the thread principal; any other identity type is refused.
        /// </summary>
        private static WindowsIdentity GetCurrentWindowsIdentity()
        {
            try
            {
                // Under ASP.NET the identity comes from the request, so this must run on a thread
                // that has HttpContext.Current set.
                if (HostingEnvironment.IsHosted)
                {
                    HttpContext context = HttpContext.Current;

                    if (context == null || context.User == null)
                    {
                        throw new ProviderException("API_supported_for_current_user_only");
                    }

                    if (!(context.User.Identity is WindowsIdentity))
                    {
                        throw new ProviderException("API_supported_for_current_user_only");
                    }

                    return (WindowsIdentity)context.User.Identity;
                }

                // Setting the WindowsPrincipal policy makes Thread.CurrentPrincipal carry the
                // process's Windows identity on threads that have no principal yet.
                AppDomain domain = Thread.GetDomain();
                domain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);

                IPrincipal currentPrincipal = Thread.CurrentPrincipal;

                if (currentPrincipal == null || currentPrincipal.Identity == null || !(currentPrincipal.Identity is WindowsIdentity))
                {
                    throw new ProviderException("API_supported_for_current_user_only");
                }

                return (WindowsIdentity)currentPrincipal.Identity;
            }
            catch (Exception e)
            {
                // Callers receive a general Exception whose InnerException is the
                // ProviderException raised above.
                throw new Exception("Ошибка при получении WindowsIdentity.", e);
            }
        }

        /// <summary>
        /// Writes descriptions for matching roles, one UPDATE per role over a single open
        /// connection; RefreshRoleDescriptions reads text in the form
        /// "description;function;function".
        /// </summary>
        private static void UpdateRolesDescriptions(string dataSource, string catalog, string applicationName, Int32 timeout, string[] roles, string[] descriptions)
        {
            if (roles == null)
                throw new ArgumentNullException("roles");

            if (descriptions == null)
                throw new ArgumentNullException("roles");

            // Roles and descriptions are paired by index, so their lengths must match.
            if (roles.Length != descriptions.Length)
                throw new ArgumentOutOfRangeException("roles.Length != descriptions.Length");

            string connectionString =
                "Data Source=" + dataSource + ";" +
                "Initial Catalog=" + catalog + ";" +
                "Integrated Security=SSPI;";

            SqlConnection oConn = new SqlConnection(connectionString);

            oConn.Open();
            try
            {
                for (Int32 i = 0; i < roles.Length; i++)
                {
                    // If the application name is unknown, the batch returns before the UPDATE and
                    // nothing is written, without any error.
                    string cmdText = @"DECLARE @ApplicationId uniqueidentifier 
                        SELECT  @ApplicationId = NULL
                        SELECT  @ApplicationId = ApplicationId FROM aspnet_Applications WHERE LOWER(@ApplicationName) = LoweredApplicationName
                        IF (@ApplicationId IS NULL)
                            RETURN
                        UPDATE dbo.aspnet_Roles SET Description = @Description WHERE LoweredRoleName = LOWER(@RoleName) AND ApplicationId = @ApplicationId ";

                    SqlCommand cmd = new SqlCommand(cmdText, oConn);
                    SqlParameter r = new SqlParameter("@ReturnValue", SqlDbType.Int);

                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = timeout;
                    r.Direction = ParameterDirection.ReturnValue;
                    cmd.Parameters.Add(r);
                    cmd.Parameters.AddWithValue("@ApplicationName", applicationName);
                    cmd.Parameters.AddWithValue("@Description", descriptions[i] ?? String.Empty);
                    // Role names that match no row, such as ones skipped when roles were created,
                    // leave the table unchanged.
                    cmd.Parameters.AddWithValue("@RoleName", roles[i].ToLower());

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка при установке описаний ролей.", e);
            }
            finally
            {
                // The connection is closed whether the loop finishes or throws.
                if (oConn != null)
                {
                    oConn.Close();
                    oConn = null;
                }
            }
        }

        /// <summary>
        /// Обновить описание ролей
        /// </summary>
        /// <param name="items"></param>
        private void RefreshRoleDescriptions(RoleInfo[] items)
        {
            // Any failure while reading or parsing is swallowed, leaving roles with whatever
            // descriptions they had.
            try
            {
                // Reads every role of this application; an unknown application gives an empty
                // result.
                string cmdText = @"DECLARE @ApplicationId uniqueidentifier 
                SELECT  @ApplicationId = NULL
                SELECT  @ApplicationId = ApplicationId FROM aspnet_Applications WHERE LOWER(@ApplicationName) = LoweredApplicationName
                IF (@ApplicationId IS NULL)
                    RETURN
                SELECT RoleName, Description
                FROM   dbo.aspnet_Roles WHERE ApplicationId = @ApplicationId
                ORDER BY RoleName";

                // Maps each lowercase role name to its trimmed description text.
                Dictionary<string, string> dic = new Dictionary<string, string>();

                SqlConnection oConn = null;

                try
                {
                    oConn = new SqlConnection(m_ConnectionString);

                    oConn.Open();

                    SqlCommand cmd = new SqlCommand(cmdText, oConn);
                    SqlParameter r = new SqlParameter("@ReturnValue", SqlDbType.Int);
                    SqlDataReader Rdr = null;

                    cmd.CommandType = CommandType.Text;
                    cmd.CommandTimeout = m_CommandTimeout;
                    r.Direction = ParameterDirection.ReturnValue;
                    cmd.Parameters.Add(r);
                    cmd.Parameters.AddWithValue("@ApplicationName", m_ApplicationName);

                    try
                    {
                        Rdr = cmd.ExecuteReader(CommandBehavior.Default);

                        while (Rdr.Read())
                        {
                            // Rows with a NULL description are skipped; so are descriptions that
                            // are empty once trimmed.
                            if (!Rdr.IsDBNull(1))
                            {
                                String rolename = Rdr.GetString(0);
                                String description = Rdr.GetString(1);

                                if (!String.IsNullOrEmpty(rolename) && !String.IsNullOrEmpty(description.Trim()))
                                    dic.Add(rolename.ToLower(), description.Trim());
                            }
                        }
                    }
                    finally
                    {
                        if (Rdr != null)
                            Rdr.Close();
                    }
                }
                finally
                {
                    if (oConn != null)
                    {
                        oConn.Close();
                        oConn = null;
                    }
                }


                // Roles not in the query result keep their current description and function list.
                foreach (RoleInfo role in items)
                {
                    if (dic.ContainsKey(role.Name.ToLower()))
                    {
                        // Example: "Operator;Edit orders;;View reports" sets Description to
                        // "Operator" and lists two functions, since the empty middle part is
                        // skipped.
                        string[] fs = dic[role.Name.ToLower()].Split(new char[] { ';' });

                        if (fs.Length == 0)
                            return;

                        role.Description = fs[0];

                        role.Functions.Clear();

                        for (Int32 i = 1; i < fs.Length; i++)
                        {
                            if (!String.IsNullOrWhiteSpace(fs[i]))
                            {
                                // Each function is stored with two leading spaces.
                                role.Functions.Add("  " + fs[i]);
                            }
                        }
                    }
                }
            }
            catch
            {}
        }

        #endregion


        #region IDisposable Members

        /// <summary>
        /// Nothing to release: every SqlConnection in this class is closed inside the method that
        /// opens it.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
    }
}
