/*
 * Exercises AspSqlRoleProvider end to end against a SQL Server reached through
 * MODES_SQL_DATASOURCE or, by default, port 14330 on localhost, the default port of the server in
 * stubs/SqlServer. No two tests share a catalog, because each test names its own. Create builds
 * that catalog with the Admins and Viewers roles and opens a provider, and Open connects another
 * provider to the same catalog. A test changes data through one provider and then checks both that
 * provider's objects and a freshly opened one, so the checks also see what actually reached the
 * server.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Xunit;

namespace Modes.Security.Tests
{
    /// <summary>
    /// Задачи с базой данных, на стенде SQL Server (bash stubs/start.sh dotnet test).
    /// </summary>
    public class DataBaseTests
    {
        const string Application = "Modes";

        static readonly string DataSource = Environment.GetEnvironmentVariable("MODES_SQL_DATASOURCE") ?? "localhost,14330";

        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets a fresh catalog name;
        /// Create must run before Open, since logging in to a catalog that does not exist fails
        /// with error 4060.
        /// </summary>
        readonly string m_Catalog = "Test" + Guid.NewGuid().ToString("N");

        AspSqlRoleProvider Create()
        {
            // The first role description holds the description followed by functions after
            // semicolons: the first test expects Admins to read back as description Администраторы
            // with functions Users.Edit and Roles.Edit.
            AspSqlRoleProvider.CreateDataBase(DataSource, m_Catalog, Application, 30,
                new string[] { "Admins", "Viewers" }, new string[] { "Администраторы;Users.Edit;Roles.Edit", "Просмотр" });
            return Open();
        }

        AspSqlRoleProvider Open()
        {
            return new AspSqlRoleProvider(DataSource, m_Catalog, Application, 30);
        }

        [Fact]
        public void OpenReadsRolesUsersAndMembership()
        {
            // The login is given in mixed case and the role name in lower case; the assertions
            // below show the login stored as corp\ivanov and the role matched to Admins regardless
            // of case.
            Create().SetUser(@"CORP\Ivanov",
                new string[] { "name", "email", "phone", "description", "comment", "password", "islocaluser", "roles" },
                new object[] { "Иванов", "ivanov@corp.local", "123", "Инженер", "-", "secret", true, new string[] { "admins" } });

            AspSqlRoleProvider provider = Open();
            RoleInfo admins = provider.GetRole("ADMINS");
            Assert.Equal(new string[] { "Admins", "Viewers" }, provider.Roles.Select(r => r.Name).OrderBy(n => n));
            Assert.Equal("Администраторы", admins.Description);
            Assert.Equal(new string[] { "Users.Edit", "Roles.Edit" }, admins.Functions.Select(f => f.Trim()));

            UserInfo user = Assert.Single(provider.Users);
            // The user is found by e-mail, by login in another case and by id, and each lookup
            // must return the very same UserInfo object, which Assert.Same checks by reference.
            Assert.Same(user, provider.GetUserByLogin("ivanov@corp.local"));
            Assert.Same(user, provider.GetUserByLogin(@"corp\ivanov"));
            Assert.Same(user, provider.GetUserById(user.UserId));
            Assert.Equal(new object[] { @"corp\ivanov", "Иванов", "ivanov@corp.local", "123", "Инженер", "-", "secret", true, true },
                new object[] { user.UserLogin, user.Name, user.Email, user.Phone, user.Description, user.Comment, user.Password, user.IsLocalUser, user.InDataBase });
            // Membership is linked both ways: the user's Roles holds the RoleInfo the provider
            // returned, and that role's Users holds the user.
            Assert.Equal(new RoleInfo[] { admins }, user.Roles);
            Assert.Equal(new UserInfo[] { user }, admins.Users);
        }

        [Fact]
        public void UnknownCatalogFails()
        {
            Exception e = Assert.Throws<Exception>(() => new AspSqlRoleProvider(DataSource, "NoSuchCatalog", Application, 30));
            // The provider wraps the server's failure in a plain Exception, and the inner
            // SqlException carries 4060, the number the stub returns when LOGIN7 names an unknown
            // catalog.
            Assert.Equal(4060, Assert.IsType<SqlException>(e.InnerException).Number);
        }

        [Fact]
        public void CreateDataBaseInstallsRolesAndDescriptions()
        {
            AspSqlRoleProvider provider = Create();
            Assert.Equal("Просмотр", provider.GetRole("Viewers").Description);
            Assert.Equal(2, provider.Roles.Count);
            Assert.Empty(provider.Users);
        }

        [Fact]
        public void SetRolesAddsMissingAndKeepsExisting()
        {
            Create().SetUser(@"corp\ivanov", new string[] { "roles" }, new object[] { new string[] { "Viewers" } });
            // Viewers already exists, so SetRoles only rewrites its description and keeps its
            // member, while Editors is created and the role count becomes 3.
            AspSqlRoleProvider.SetRoles(DataSource, m_Catalog, Application, 30, new string[] { "Viewers", "Editors" }, new string[] { "Чтение", "Правка" });
            // SetRoles for the application Other works on a separate set of roles in the same
            // catalog, so the checks below see neither a fourth role nor the description Чужая.
            AspSqlRoleProvider.SetRoles(DataSource, m_Catalog, "Other", 30, new string[] { "Viewers" }, new string[] { "Чужая" });

            AspSqlRoleProvider provider = Open();
            Assert.Equal(3, provider.Roles.Count);
            Assert.Equal("Правка", provider.GetRole("Editors").Description);
            Assert.Equal("Чтение", provider.GetRole("Viewers").Description);
            Assert.Equal(@"corp\ivanov", Assert.Single(provider.GetRole("Viewers").Users).UserLogin);
        }

        [Fact]
        public void RemoveRolesDeletesThem()
        {
            Create().SetUser(@"corp\ivanov", new string[] { "roles" }, new object[] { new string[] { "Admins" } });
            AspSqlRoleProvider.RemoveRoles(DataSource, m_Catalog, Application, 30, new string[] { "Admins" });

            AspSqlRoleProvider provider = Open();
            Assert.Null(provider.GetRole("Admins"));
            // Removing the role also drops it from the user's membership, so the reopened user has
            // no roles left.
            Assert.Empty(provider.GetUserByLogin(@"corp\ivanov").Roles);
        }

        [Fact]
        public void SetUserSavesNewAndUpdatesExisting()
        {
            AspSqlRoleProvider provider = Create();
            provider.AddUser(new ADUserInfo(@"CORP\Petrov", "1", "1", "Петров", "Инженер", false));
            provider.SetUser(@"corp\ivanov", new string[] { "email", "roles" }, new object[] { "ivanov@corp.local", new string[] { "Admins" } });
            // Each SetUser changes only the properties it names: the name set here leaves the
            // e-mail from the previous call in place, while the roles list replaces Admins with
            // Viewers, as the checks after reopening show.
            provider.SetUser(@"corp\ivanov", new string[] { "name", "roles" }, new object[] { "Иванов", new string[] { "Viewers" } });
            provider.AddUser(new ADUserInfo(@"CORP\Ivanov", "1", "1", "Иванов", "Инженер", false));
            // The id is passed as the string "42", yet GetUserById finds the user by the number
            // 42.
            provider.SetUser(@"corp\ivanov", new string[] { "userid" }, new object[] { "42" });
            Assert.True(provider.GetUserByLogin(@"corp\petrov").InDataBase);
            Assert.Same(provider.GetUserByLogin(@"corp\ivanov"), provider.GetUserById(42));

            provider = Open();
            UserInfo petrov = provider.GetUserByLogin(@"corp\petrov");
            Assert.Equal(new string[] { "Петров", "Инженер" }, new string[] { petrov.Name, petrov.Description });
            UserInfo ivanov = provider.GetUserByLogin(@"corp\ivanov");
            Assert.Equal(new string[] { "Иванов", "ivanov@corp.local" }, new string[] { ivanov.Name, ivanov.Email });
            Assert.Equal("Viewers", Assert.Single(ivanov.Roles).Name);
            Assert.Same(ivanov, provider.GetUserById(42));
            Assert.Empty(provider.GetRole("Admins").Users);
        }

        [Fact]
        public void GiveAndTakeRoles()
        {
            AspSqlRoleProvider provider = Create();
            // SetUser with empty name and value arrays still saves a user with no properties,
            // which is how both users are created here.
            provider.SetUser(@"corp\ivanov", new string[0], new object[0]);
            provider.SetUser(@"corp\petrov", new string[0], new object[0]);
            UserInfo ivanov = provider.GetUserByLogin(@"corp\ivanov");
            UserInfo petrov = provider.GetUserByLogin(@"corp\petrov");
            RoleInfo admins = provider.GetRole("Admins");
            RoleInfo viewers = provider.GetRole("Viewers");

            provider.AddUserToRole(ivanov, admins);
            provider.AddUsersToRole(new List<UserInfo> { ivanov, petrov }, viewers);
            // Petrov is already in Viewers from the previous call, and the test expects Admins to
            // have two members after reopening.
            provider.AddUserToRoles(petrov, provider.Roles);
            Assert.Equal(2, Open().GetRole("Admins").Users.Count);
            Assert.Equal(new RoleInfo[] { admins, viewers }, ivanov.Roles);
            Assert.Equal(new UserInfo[] { ivanov, petrov }, viewers.Users);

            provider.RemoveUserFromRole(ivanov, admins);
            provider.RemoveUsersFromRole(new List<UserInfo> { ivanov }, viewers);
            provider.RemoveUserFromRoles(petrov, new List<RoleInfo> { admins });
            Assert.Empty(ivanov.Roles);
            Assert.Equal(new UserInfo[] { petrov }, viewers.Users);
            Assert.Empty(admins.Users);
            Assert.Empty(Open().GetRole("Admins").Users);
            Assert.Equal("corp\\petrov", Assert.Single(Open().GetRole("Viewers").Users).UserLogin);
        }

        [Fact]
        public void IsUserInRoleAnswersAsStored()
        {
            AspSqlRoleProvider provider = Create();
            provider.SetUser(@"corp\ivanov", new string[] { "roles" }, new object[] { new string[] { "Admins" } });
            UserInfo ivanov = provider.GetUserByLogin(@"corp\ivanov");
            Assert.True(provider.IsUserInRole(ivanov, provider.GetRole("Admins")));
            Assert.False(provider.IsUserInRole(ivanov, provider.GetRole("Viewers")));
        }

        [Fact]
        public void RemoveUserDeletesRolesAndProfile()
        {
            AspSqlRoleProvider provider = Create();
            provider.SetUser(@"corp\ivanov", new string[] { "roles" }, new object[] { new string[] { "Admins" } });
            provider.SetUser(@"corp\petrov", new string[0], new object[0]);
            provider.RemoveUser(provider.GetUserByLogin(@"corp\ivanov"));
            provider.RemoveUser(@"CORP\Petrov");

            Assert.Empty(provider.Users);
            Assert.Empty(provider.GetRole("Admins").Users);
            provider = Open();
            Assert.Empty(provider.Users);
            Assert.Empty(provider.GetRole("Admins").Users);
        }

        [Fact]
        public void CurrentUserIsCheckedByDomainLogin()
        {
            AspSqlRoleProvider provider = Create();
            provider.SetUser(@"corp\ivanov", new string[] { "roles" }, new object[] { new string[] { "Admins" } });
            // The principal is saved and put back in finally, so the swapped identities do not
            // leak into other tests on this thread.
            IPrincipal principal = Thread.CurrentPrincipal;
            try
            {
                Thread.CurrentPrincipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                Assert.Equal(Environment.UserName, provider.GetCurretUser().PathName);
                Exception e = Assert.Throws<Exception>(() => provider.IsCurrentUserInRole(provider.GetRole("Admins")));
                // A login without a domain is refused: the message names the lower-cased user, and
                // the provider passes it on as the inner exception.
                Assert.Equal("Пользователь '" + Environment.UserName.ToLower() + "' должен быть доменным и домен нужно указать!", e.InnerException.Message);

                Thread.CurrentPrincipal = new WindowsPrincipal(new WindowsIdentity("ivanov@corp.local"));
                Assert.Equal(@"corp\ivanov", AspSqlRoleProvider.GetCurrentUserName());
                Assert.Equal("ivanov@corp.local", provider.GetCurretUser().PathName);
                Assert.True(provider.IsCurrentUserInRole(provider.GetRole("Admins")));
                Assert.False(provider.IsCurrentUserInRole(provider.GetRole("Viewers")));
            }
            finally
            {
                Thread.CurrentPrincipal = principal;
            }
        }

        [Fact]
        public void ChangesRaiseAccessUpdate()
        {
            AspSqlRoleProvider provider = Create();
            List<string> changed = new List<string>();
            provider.OnAccessUpdate += changes => changed.AddRange(changes.Select(c => c.Name));

            provider.SetUser(@"corp\ivanov", new string[0], new object[0]);
            UserInfo ivanov = provider.GetUserByLogin(@"corp\ivanov");
            provider.AddUserToRole(ivanov, provider.GetRole("Admins"));
            provider.RemoveUserFromRole(ivanov, provider.GetRole("Admins"));
            provider.RemoveUser(ivanov);
            // Together, the four changes (creating the user, adding and removing the role and
            // removing the user) must report the user's login exactly four times.
            Assert.Equal(Enumerable.Repeat(@"corp\ivanov", 4), changed);
        }
    }
}
