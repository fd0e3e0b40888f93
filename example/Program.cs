/*
 * Runs a demo of AspSqlRoleProvider against a SQL Server instance, then hosts a WCF service to
 * print a session id. It first creates a database with three roles through static calls. A
 * provider instance then saves two users, changes role membership and prints the roles and users.
 * After a user and a role are removed, a new provider is built and the lists are printed again.
 * Last, the program opens a net.tcp host in-process and calls it through a client channel.
 */
using System;
using System.Linq;
using System.ServiceModel;

namespace Modes.Security.Example
{
    /// <summary>
    /// Служба WCF с сеансами: возвращает идентификатор сеанса, каким его видит AspSqlRoleProvider.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required)]
    public interface ISessionService
    {
        [OperationContract]
        string GetSessionId();
    }

    /// <summary>
    /// The WCF service implementation: it only passes through the static
    /// AspSqlRoleProvider.GetSessionId.
    /// </summary>
    public class SessionService : ISessionService
    {
        public string GetSessionId()
        {
            return AspSqlRoleProvider.GetSessionId();
        }
    }

    /// <summary>
    /// Пример: задачи AspSqlRoleProvider по очереди, на стенде SQL Server (bash stubs/start.sh dotnet run --project example).
    /// </summary>
    static class Program
    {
        static void Main()
        {
            // If the variable is unset, a local server given as host,port is used.
            string dataSource = Environment.GetEnvironmentVariable("MODES_SQL_DATASOURCE") ?? "localhost,14330";
            const string catalog = "ModesExample";
            const string application = "Modes";

            Console.WriteLine("Создание базы " + catalog + " с ролями");
            // Role names and descriptions are given as two arrays of equal length that match by
            // position.
            AspSqlRoleProvider.CreateDataBase(dataSource, catalog, application, 30,
                new string[] { "Admins", "Operators", "Viewers" },
                new string[] { "Администраторы;Users.Edit;Roles.Edit", "Операторы", "Просмотр" });

            AspSqlRoleProvider provider = new AspSqlRoleProvider(dataSource, catalog, application, 30);
            // The handler prints the Name of each item in the change set it receives.
            provider.OnAccessUpdate += changes => Console.WriteLine("  изменение: " + String.Join(", ", changes.Select(c => c.Name)));

            Console.WriteLine("Сохранение пользователей");
            // Field names and values are parallel arrays. The "roles" field takes a string array,
            // not a single string.
            provider.SetUser(@"corp\ivanov",
                new string[] { "name", "email", "phone", "description", "roles" },
                new object[] { "Иванов Иван", "ivanov@corp.local", "+7 495 000-00-01", "Инженер", new string[] { "Admins", "Operators" } });
            // The ADUserInfo constructor keeps only the login, name and description, so the "1",
            // "1" and false arguments are not stored.
            provider.AddUser(new ADUserInfo(@"corp\petrov", "1", "1", "Петров Петр", "Оператор", false));

            // Membership calls take UserInfo objects rather than logins, so both users are read
            // back first.
            UserInfo ivanov = provider.GetUserByLogin(@"corp\ivanov");
            UserInfo petrov = provider.GetUserByLogin(@"corp\petrov");
            Console.WriteLine("Роль Viewers - пользователю corp\\petrov, роль Operators у corp\\ivanov забирается");
            provider.AddUserToRole(petrov, provider.GetRole("Viewers"));
            provider.RemoveUserFromRole(ivanov, provider.GetRole("Operators"));
            Console.WriteLine("corp\\petrov в роли Viewers: " + provider.IsUserInRole(petrov, provider.GetRole("Viewers")));

            Console.WriteLine("Роли:");
            foreach (RoleInfo role in provider.Roles)
            {
                Console.WriteLine("  {0} - {1}; функции: {2}; пользователи: {3}", role.Name, role.Description,
                    String.Join(",", role.Functions.Select(f => f.Trim())), String.Join(", ", role.Users));
            }
            Console.WriteLine("Пользователи:");
            foreach (UserInfo user in provider.Users)
            {
                Console.WriteLine("  {0} (id {1}): {2}, {3}, {4}, {5}; роли: {6}", user.UserLogin, user.UserId, user.Name,
                    user.Description, user.Email, user.Phone, String.Join(", ", user.Roles));
            }
            // An email is passed where a login is expected. If the lookup returns null, .Name
            // throws NullReferenceException.
            Console.WriteLine("Поиск ivanov@corp.local: " + provider.GetUserByLogin("ivanov@corp.local").Name);

            Console.WriteLine("Удаление пользователя corp\\petrov и роли Viewers");
            provider.RemoveUser(petrov);
            AspSqlRoleProvider.RemoveRoles(dataSource, catalog, application, 30, new string[] { "Viewers" });
            // RemoveRoles is static and works on the database directly. The listings below come
            // from a newly built provider.
            provider = new AspSqlRoleProvider(dataSource, catalog, application, 30);
            Console.WriteLine("  роли: " + String.Join(", ", provider.Roles) + "; пользователи: " + String.Join(", ", provider.Users));

            Console.WriteLine("Текущий пользователь: " + AspSqlRoleProvider.GetCurrentUserName() + " (" + provider.GetCurretUser().PathName + ")");

            Uri address = new Uri("net.tcp://127.0.0.1:14331/session");
            using (ServiceHost host = new ServiceHost(typeof(SessionService)))
            {
                // The host and the client both use NetTcpBinding with SecurityMode.None. The two
                // settings must match, or the call fails.
                host.AddServiceEndpoint(typeof(ISessionService), new NetTcpBinding(SecurityMode.None), address);
                host.Open();
                ChannelFactory<ISessionService> factory = new ChannelFactory<ISessionService>(new NetTcpBinding(SecurityMode.None), new EndpointAddress(address));
                ISessionService channel = factory.CreateChannel();
                // Both calls go over one channel, and the contract requires sessions, so they run
                // in one WCF session.
                Console.WriteLine("Сеанс WCF: " + channel.GetSessionId());
                Console.WriteLine("Сеанс WCF: " + channel.GetSessionId());
                ((IClientChannel)channel).Close();
                factory.Close();
            }
        }
    }
}
