// Стенд SQL Server для тестов и примера Modes.Security, не настоящий сервер.
// Слушает TCP на 127.0.0.1 (порт - первый аргумент, по умолчанию 14330) и говорит на той части TDS 7.4, которой
// пользуется SqlClient из Mono: PRELOGIN, LOGIN7 со встроенной проверкой подлинности (маркер Kerberos принимается
// без проверки), SQL-пакеты, RPC хранимых процедур и sp_executesql, ошибки в виде ошибок SQL Server.
// Каталоги хранятся в памяти: CREATE DATABASE создает каталог со схемой служб приложений ASP.NET для профилей
// и диспетчера ролей (приложения, пользователи, роли с описанием, пользователи в ролях, профили).
//
// Контракт хранимых процедур, которые вызывают стенды провайдеров (stubs/Providers). У всех есть @ApplicationName;
// имена сравниваются без учета регистра, списки имен передаются через запятую; число - код возврата.
//   aspnet_Roles_CreateRole @RoleName - 0 создана, 1 уже есть
//   aspnet_Roles_DeleteRole @RoleName, @DeleteOnlyIfRoleIsEmpty bit - 0 удалена вместе с членством, 1 нет роли, 2 в роли есть пользователи
//   aspnet_Roles_RoleExists @RoleName - 1 есть, 0 нет
//   aspnet_Roles_GetAllRoles - строки (RoleName)
//   aspnet_UsersInRoles_IsUserInRole @UserName, @RoleName - 1 в роли, 0 не в роли, 2 нет пользователя, 3 нет роли
//   aspnet_UsersInRoles_AddUsersToRoles @UserNames, @RoleNames - 0 добавлены (недостающие пользователи создаются), 2 нет роли, 3 уже в роли
//   aspnet_UsersInRoles_RemoveUsersFromRoles @UserNames, @RoleNames - 0 удалены, 1 нет пользователя, 2 нет роли, 3 не в роли
//   aspnet_UsersInRoles_GetUsersInRoles @RoleName - строки (UserName); 1 нет роли
//   aspnet_Profile_SetProperties @UserName, @PropertyNames, @PropertyValuesString, @IsUserAnonymous bit - 0 (пользователь создается)
//   aspnet_Profile_GetProperties @UserName - строка (PropertyNames, PropertyValuesString), если профиль есть
//   aspnet_Profile_GetProfiles @ProfileAuthOptions int (0 анонимные, 1 прошедшие проверку, 2 все) - строки (UserName, IsAnonymous)
//   aspnet_Profile_DeleteProfiles @UserNames - число удаленных профилей
// Кроме них: CREATE DATABASE [имя] и два выражения AspSqlRoleProvider (UpdateRolesDescriptions, RefreshRoleDescriptions).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Modes.Security.Stubs
{
    /// <summary>
    /// Ошибка, которую сервер передает клиенту так же, как SQL Server.
    /// </summary>
    class SqlError : Exception
    {
        public SqlError(Int32 number, byte severity, string message) : base(message)
        {
            Number = number;
            Severity = severity;
        }

        public Int32 Number { get; private set; }
        public byte Severity { get; private set; }
    }

    /// <summary>
    /// Результат выполнения: строки, число измененных строк и код возврата.
    /// </summary>
    class Result
    {
        public string[] Columns = new string[0];
        public List<object[]> Rows = new List<object[]>();
        public Int32 RowCount = -1;
        public Int32 ReturnValue;
    }

    class User
    {
        public string Name;
        public bool IsAnonymous;
        public string PropertyNames;
        public string PropertyValues;
    }

    class Role
    {
        public string Name;
        public string Description;
        public List<User> Users = new List<User>();
    }

    class Application
    {
        public Dictionary<string, User> Users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Role> Roles = new Dictionary<string, Role>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Каталог со схемой служб приложений ASP.NET.
    /// </summary>
    class Catalog
    {
        const string ApplicationLookup = "DECLARE @ApplicationId uniqueidentifier SELECT @ApplicationId = NULL SELECT @ApplicationId = ApplicationId FROM aspnet_Applications WHERE LOWER(@ApplicationName) = LoweredApplicationName IF (@ApplicationId IS NULL) RETURN ";
        const string UpdateDescription = "UPDATE dbo.aspnet_Roles SET Description = @Description WHERE LoweredRoleName = LOWER(@RoleName) AND ApplicationId = @ApplicationId";
        const string SelectDescriptions = "SELECT RoleName, Description FROM dbo.aspnet_Roles WHERE ApplicationId = @ApplicationId ORDER BY RoleName";

        readonly Dictionary<string, Application> m_Applications = new Dictionary<string, Application>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Выполнить хранимую процедуру контракта.
        /// </summary>
        public Result Execute(string procedure, Dictionary<string, object> parameters)
        {
            Result result = new Result();
            Application app = FindApplication(parameters);
            Role role = FindRole(app, Text(parameters, "@RoleName"));
            User user = FindUser(app, Text(parameters, "@UserName"));
            string[] userNames = Text(parameters, "@UserNames").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string[] roleNames = Text(parameters, "@RoleNames").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            switch (procedure.ToLowerInvariant())
            {
                case "aspnet_roles_createrole":
                    app = app ?? CreateApplication(parameters);
                    if (role != null)
                        result.ReturnValue = 1;
                    else
                        app.Roles.Add(Text(parameters, "@RoleName"), new Role() { Name = Text(parameters, "@RoleName") });
                    break;

                case "aspnet_roles_deleterole":
                    if (role == null)
                        result.ReturnValue = 1;
                    else if (Convert.ToBoolean(parameters["@DeleteOnlyIfRoleIsEmpty"]) && role.Users.Count > 0)
                        result.ReturnValue = 2;
                    else
                        app.Roles.Remove(role.Name);
                    break;

                case "aspnet_roles_roleexists":
                    result.ReturnValue = role != null ? 1 : 0;
                    break;

                case "aspnet_roles_getallroles":
                    Select(result, app == null ? new object[0][] : app.Roles.Values.Select(r => new object[] { r.Name }), "RoleName");
                    break;

                case "aspnet_usersinroles_isuserinrole":
                    result.ReturnValue = user == null ? 2 : role == null ? 3 : role.Users.Contains(user) ? 1 : 0;
                    break;

                case "aspnet_usersinroles_adduserstoroles":
                    List<Role> added = roleNames.Select(n => FindRole(app, n)).ToList();
                    if (added.Contains(null))
                    {
                        result.ReturnValue = 2;
                        break;
                    }
                    if (added.Any(r => r.Users.Any(u => userNames.Contains(u.Name, StringComparer.OrdinalIgnoreCase))))
                    {
                        result.ReturnValue = 3;
                        break;
                    }
                    foreach (string name in userNames)
                    {
                        User member = GetOrCreateUser(app, name, false);
                        added.ForEach(r => r.Users.Add(member));
                    }
                    break;

                case "aspnet_usersinroles_removeusersfromroles":
                    List<User> members = userNames.Select(n => FindUser(app, n)).ToList();
                    List<Role> removed = roleNames.Select(n => FindRole(app, n)).ToList();
                    result.ReturnValue = members.Contains(null) ? 1 : removed.Contains(null) ? 2 :
                        removed.Any(r => members.Any(u => !r.Users.Contains(u))) ? 3 : 0;
                    if (result.ReturnValue == 0)
                        removed.ForEach(r => r.Users.RemoveAll(members.Contains));
                    break;

                case "aspnet_usersinroles_getusersinroles":
                    if (role == null)
                        result.ReturnValue = 1;
                    else
                        Select(result, role.Users.Select(u => new object[] { u.Name }), "UserName");
                    break;

                case "aspnet_profile_setproperties":
                    user = GetOrCreateUser(app ?? CreateApplication(parameters), Text(parameters, "@UserName"), Convert.ToBoolean(parameters["@IsUserAnonymous"]));
                    user.PropertyNames = Text(parameters, "@PropertyNames");
                    user.PropertyValues = Text(parameters, "@PropertyValuesString");
                    break;

                case "aspnet_profile_getproperties":
                    if (user != null && user.PropertyNames != null)
                        Select(result, new object[][] { new object[] { user.PropertyNames, user.PropertyValues } }, "PropertyNames", "PropertyValuesString");
                    break;

                case "aspnet_profile_getprofiles":
                    Int32 option = Convert.ToInt32(parameters["@ProfileAuthOptions"]);
                    Select(result, app == null ? new object[0][] : app.Users.Values
                        .Where(u => u.PropertyNames != null && (option == 2 || u.IsAnonymous == (option == 0)))
                        .Select(u => new object[] { u.Name, u.IsAnonymous }), "UserName", "IsAnonymous");
                    break;

                case "aspnet_profile_deleteprofiles":
                    foreach (User member in userNames.Select(n => FindUser(app, n)))
                    {
                        if (member != null && member.PropertyNames != null)
                        {
                            member.PropertyNames = member.PropertyValues = null;
                            result.ReturnValue++;
                        }
                    }
                    break;

                default:
                    throw new SqlError(2812, 16, "Could not find stored procedure '" + procedure + "'.");
            }
            return result;
        }

        /// <summary>
        /// Выполнить выражение sp_executesql: только два выражения AspSqlRoleProvider.
        /// </summary>
        public Result Run(string statement, Dictionary<string, object> parameters)
        {
            Result result = new Result();
            string text = Regex.Replace(statement, @"\s+", " ").Trim();
            string command = text.StartsWith(ApplicationLookup) ? text.Substring(ApplicationLookup.Length) : String.Empty;
            // A statement is accepted only when, after each run of whitespace becomes one space,
            // it is exactly the application lookup followed by one of the two role-description
            // texts, compared case-sensitively; SQL Server itself executes any T-SQL passed to
            // sp_executesql.
            if (command != UpdateDescription && command != SelectDescriptions)
                throw new SqlError(50000, 16, "Стенд SQL Server не выполняет выражение: " + text);

            Application app = FindApplication(parameters);
            if (app == null)
                return result;

            if (command == SelectDescriptions)
            {
                Select(result, app.Roles.Values.Select(r => new object[] { r.Name, r.Description }), "RoleName", "Description");
                return result;
            }

            Role role;
            result.RowCount = 0;
            if (app.Roles.TryGetValue(Text(parameters, "@RoleName"), out role))
            {
                role.Description = Text(parameters, "@Description");
                result.RowCount = 1;
            }
            return result;
        }

        static string Text(Dictionary<string, object> parameters, string name)
        {
            object value;
            parameters.TryGetValue(name, out value);
            return value as string ?? String.Empty;
        }

        static void Select(Result result, IEnumerable<object[]> rows, params string[] columns)
        {
            result.Columns = columns;
            result.Rows = rows.OrderBy(r => (string)r[0], StringComparer.OrdinalIgnoreCase).ToList();
        }

        static Role FindRole(Application app, string name)
        {
            Role role = null;
            if (app != null)
                app.Roles.TryGetValue(name, out role);
            return role;
        }

        static User FindUser(Application app, string name)
        {
            User user = null;
            if (app != null)
                app.Users.TryGetValue(name, out user);
            return user;
        }

        static User GetOrCreateUser(Application app, string name, bool isAnonymous)
        {
            User user;
            if (!app.Users.TryGetValue(name, out user))
            {
                user = new User() { Name = name, IsAnonymous = isAnonymous };
                app.Users.Add(name, user);
            }
            return user;
        }

        Application FindApplication(Dictionary<string, object> parameters)
        {
            Application app;
            m_Applications.TryGetValue(Text(parameters, "@ApplicationName"), out app);
            return app;
        }

        Application CreateApplication(Dictionary<string, object> parameters)
        {
            Application app = new Application();
            m_Applications.Add(Text(parameters, "@ApplicationName"), app);
            return app;
        }
    }

    /// <summary>
    /// Сервер: прием соединений и разбор TDS.
    /// </summary>
    static class Program
    {
        const Int32 PacketSize = 4096;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly Dictionary<string, Catalog> m_Catalogs = new Dictionary<string, Catalog>(StringComparer.OrdinalIgnoreCase) { { "master", null } };

        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? Int32.Parse(args[0]) : 14330);
            listener.Start();
            Console.WriteLine("Стенд SQL Server слушает " + listener.LocalEndpoint);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                client.NoDelay = true;
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                Catalog catalog = null;
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] data = Receive(stream, out type);
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(reply);
                        try
                        {
                            // Requests from all connections run one at a time under this lock,
                            // whereas SQL Server runs sessions concurrently.
                            lock (m_Catalogs)
                            {
                                switch (type)
                                {
                                    case 0x12:
                                        // PRELOGIN: VERSION, ENCRYPTION = не поддерживается, INSTOPT, MARS
                                        w.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02, 0, 0 });
                                        break;

                                    case 0x10:
                                        string database = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), 2 * BitConverter.ToUInt16(data, 70));
                                        database = database.Length == 0 ? "master" : database;
                                        if (!m_Catalogs.TryGetValue(database, out catalog))
                                            throw new SqlError(4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                                        LoginAck(w, database);
                                        break;

                                    case 0x01:
                                        Batch(w, Encoding.Unicode.GetString(data, BitConverter.ToInt32(data, 0), data.Length - BitConverter.ToInt32(data, 0)));
                                        break;

                                    case 0x03:
                                        Rpc(w, catalog, data);
                                        break;

                                    default:
                                        // Every other packet type gets this same single DONE
                                        // token, whatever it asked for; SQL Server handles each
                                        // request type by its own rules.
                                        Done(w, 0xFD, 0x20, 0);
                                        break;
                                }
                            }
                        }
                        catch (SqlError e)
                        {
                            reply.SetLength(0);
                            Error(w, e);
                            Done(w, (byte)(type == 0x03 ? 0xFE : 0xFD), 0x02, 0);
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                { }
            }
        }

        static void LoginAck(BinaryWriter w, string database)
        {
            byte[] name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + name.Length));
            w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) });
            w.Write(name);
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            EnvChange(w, 1, BVarChar(database), BVarChar("master"));
            EnvChange(w, 4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));
            EnvChange(w, 7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
            Done(w, 0xFD, 0, 0);
        }

        static void Batch(BinaryWriter w, string text)
        {
            // The only batch accepted is a single CREATE DATABASE with a bare or bracketed name;
            // SQL Server runs any T-SQL batch, while here even a USE or SET statement fails with
            // error 50000.
            Match match = Regex.Match(text, @"^\s*CREATE\s+DATABASE\s+\[?([^\]\s;]+)\]?\s*;?\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new SqlError(50000, 16, "Стенд SQL Server не выполняет выражение: " + text);
            string name = match.Groups[1].Value;
            if (m_Catalogs.ContainsKey(name))
                throw new SqlError(1801, 16, "Database '" + name + "' already exists. Choose a different database name.");
            m_Catalogs.Add(name, new Catalog());
            Done(w, 0xFD, 0, 0);
        }

        static void Rpc(BinaryWriter w, Catalog catalog, byte[] data)
        {
            Int32 pos = BitConverter.ToInt32(data, 0);
            Int32 length = BitConverter.ToUInt16(data, pos);
            pos += 2;
            // Of the numbered procedure ids, only 10 is recognized, as sp_executesql; any other id
            // becomes a name such as #11 and then fails as an unknown procedure, while SQL Server
            // runs those procedures.
            string procedure = length == 0xFFFF ? (BitConverter.ToUInt16(data, pos) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(data, pos)) : Encoding.Unicode.GetString(data, pos, 2 * length);
            pos += (length == 0xFFFF ? 2 : 2 * length) + 2;

            List<object> values = new List<object>();
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (pos < data.Length)
            {
                string name = Encoding.Unicode.GetString(data, pos + 1, 2 * data[pos]);
                pos += 2 + 2 * data[pos];
                object value = ReadValue(data, ref pos);
                values.Add(value);
                parameters[name] = value;
            }

            procedure = Regex.Replace(procedure, @"^(\[?dbo\]?\.)", String.Empty, RegexOptions.IgnoreCase).Trim('[', ']');
            Result result = procedure == "sp_executesql" ? catalog.Run((string)values[0], parameters) : catalog.Execute(procedure, parameters);

            if (result.Columns.Length > 0)
                Rows(w, result);
            else if (result.RowCount >= 0)
                Done(w, 0xFF, 0x10, result.RowCount);
            w.Write((byte)0x79);
            w.Write(result.ReturnValue);
            Done(w, 0xFE, 0, 0);
        }

        static object ReadValue(byte[] data, ref Int32 pos)
        {
            byte type = data[pos++];
            // Only nullable integer or bit parameters and nvarchar or nchar strings are read, and
            // any other parameter type fails with error 8016, whereas SQL Server accepts all TDS
            // data types.
            if (type == 0x26 || type == 0x68)
            {
                Int32 size = data[pos + 1];
                pos += 2;
                object number = size == 0 ? null : size == 1 ? (object)data[pos] : BitConverter.ToInt32(data, pos);
                pos += size;
                return number;
            }
            if (type != 0xE7 && type != 0xEF)
                throw new SqlError(8016, 16, "Стенд SQL Server не принимает параметры типа 0x" + type.ToString("X2") + ".");

            if (BitConverter.ToUInt16(data, pos) == 0xFFFF)
                throw new SqlError(8016, 16, "Стенд SQL Server не принимает строки длиннее 4000 символов.");
            pos += 7;
            Int32 length = BitConverter.ToUInt16(data, pos);
            pos += 2;
            if (length == 0xFFFF)
                return null;
            pos += length;
            return Encoding.Unicode.GetString(data, pos - length, length);
        }

        static void Rows(BinaryWriter w, Result result)
        {
            Type[] types = new Type[result.Columns.Length];
            w.Write((byte)0x81);
            w.Write((ushort)types.Length);
            for (Int32 i = 0; i < types.Length; i++)
            {
                // Column types are inferred from the first non-null value in each column: bool
                // columns go out as nullable bit and all others as Unicode strings, whereas SQL
                // Server describes columns by the query's declared types.
                object sample = result.Rows.Select(r => r[i]).FirstOrDefault(v => v != null);
                types[i] = sample == null ? typeof(string) : sample.GetType();
                w.Write(0);
                w.Write((ushort)1);
                if (types[i] == typeof(bool))
                    w.Write(new byte[] { 0x68, 1 });
                else
                {
                    w.Write(new byte[] { 0xE7, 0x40, 0x1F });
                    w.Write(Collation);
                }
                w.Write(BVarChar(result.Columns[i]));
            }
            foreach (object[] row in result.Rows)
            {
                w.Write((byte)0xD1);
                for (Int32 i = 0; i < types.Length; i++)
                {
                    if (types[i] == typeof(bool))
                        w.Write(row[i] == null ? new byte[] { 0 } : new byte[] { 1, (byte)((bool)row[i] ? 1 : 0) });
                    else if (row[i] == null)
                        w.Write((ushort)0xFFFF);
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes((string)row[i]);
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                }
            }
            Done(w, 0xFF, 0x10, result.Rows.Count);
        }

        static byte[] BVarChar(string text)
        {
            return new byte[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }

        static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        static void Done(BinaryWriter w, byte token, ushort status, Int64 rowCount)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rowCount);
        }

        static void Error(BinaryWriter w, SqlError e)
        {
            byte[] message = Encoding.Unicode.GetBytes(e.Message);
            byte[] server = BVarChar("standin");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length + server.Length + 1 + 4));
            w.Write(e.Number);
            // The state is always 1, the procedure name empty and the line number 1, while SQL
            // Server reports the actual state, procedure and line of the failure.
            w.Write((byte)1);
            w.Write(e.Severity);
            w.Write((ushort)(message.Length / 2));
            w.Write(message);
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
        }

        static byte[] Receive(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            type = header[0];
            return message.ToArray();
        }

        static void Send(Stream stream, byte[] payload)
        {
            Int32 offset = 0;
            byte id = 1;
            do
            {
                Int32 size = Math.Min(PacketSize - 8, payload.Length - offset);
                byte last = (byte)(offset + size == payload.Length ? 1 : 0);
                // The session id field of each header is always zero, whereas SQL Server fills in
                // the session's process id.
                stream.Write(new byte[] { 0x04, last, (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, id++, 0 });
                stream.Write(payload, offset, size);
                offset += size;
            } while (offset < payload.Length);
        }
    }
}
