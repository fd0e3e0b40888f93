// Стенды провайдеров ASP.NET из .NET Framework: SqlServices и SqlFeatures (их нет в Mono), SqlRoleProvider
// и SqlProfileProvider (в Mono они не принимают параметр connectionString). Собираются в библиотеку только вне
// Windows и замещают одноименные типы Mono. Содержат лишь члены, которые вызывает AspSqlRoleProvider, и через
// SqlClient вызывают хранимые процедуры стенда SQL Server (контракт - в начале stubs/SqlServer/SqlServer.cs).
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web.Security;

namespace System.Web.Management
{
    /// <summary>
    /// Возможности служб приложений ASP.NET.
    /// </summary>
    [Flags]
    internal enum SqlFeatures
    {
        Profile = 2,
        RoleManager = 4,
    }

    /// <summary>
    /// Установка базы данных служб приложений.
    /// </summary>
    internal static class SqlServices
    {
        /// <summary>
        /// Создать базу данных; стенд SQL Server создает ее сразу со схемой профилей и диспетчера ролей.
        /// </summary>
        public static void Install(string server, string database, SqlFeatures features)
        {
            // The features argument is ignored, and only the database is created. The real
            // SqlServices.Install installs the schema objects for the requested features.
            using (SqlConnection connection = new SqlConnection("Data Source=" + server + ";Initial Catalog=master;Integrated Security=true"))
            {
                connection.Open();
                try
                {
                    new SqlCommand("CREATE DATABASE [" + database + "]", connection).ExecuteNonQuery();
                }
                catch (SqlException e)
                {
                    // База уже есть: как и установка .NET Framework, работаем в ней
                    if (e.Number != 1801)
                        throw;
                }
            }
        }
    }
}

namespace System.Web.Security
{
    /// <summary>
    /// Общая часть стендов провайдеров: параметры и вызов хранимых процедур.
    /// </summary>
    internal abstract class SqlStandInProvider
    {
        string m_ConnectionString;
        string m_ApplicationName;
        Int32 m_CommandTimeout;

        /// <summary>
        /// The name argument is ignored, and config is not checked. The real
        /// ProviderBase.Initialize stores name as Name and throws ArgumentNullException on null
        /// config. Here a null config fails with NullReferenceException.
        /// </summary>
        public void Initialize(string name, NameValueCollection config)
        {
            m_ConnectionString = config["connectionString"];
            m_ApplicationName = config["applicationName"];
            m_CommandTimeout = Convert.ToInt32(config["commandTimeout"]);
        }

        /// <summary>
        /// Вызвать хранимую процедуру; parameters - пары имя, значение. Возвращает код возврата.
        /// </summary>
        protected Int32 Execute(string procedure, List<object[]> rows, params object[] parameters)
        {
            using (SqlConnection connection = new SqlConnection(m_ConnectionString))
            {
                SqlCommand command = new SqlCommand("dbo." + procedure, connection);
                command.CommandType = CommandType.StoredProcedure;
                command.CommandTimeout = m_CommandTimeout;
                command.Parameters.AddWithValue("@ApplicationName", m_ApplicationName);
                for (Int32 i = 0; i < parameters.Length; i += 2)
                    command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
                SqlParameter returnValue = command.Parameters.Add("@ReturnValue", SqlDbType.Int);
                returnValue.Direction = ParameterDirection.ReturnValue;

                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows?.Add(row);
                    }
                }
                return (Int32)returnValue.Value;
            }
        }

        protected string[] Names(string procedure, params object[] parameters)
        {
            List<object[]> rows = new List<object[]>();
            if (Execute(procedure, rows, parameters) != 0)
                throw new ProviderException("Роль '" + parameters[1] + "' не найдена.");
            return rows.Select(r => (string)r[0]).ToArray();
        }
    }

    /// <summary>
    /// Стенд SqlRoleProvider.
    /// </summary>
    internal class SqlRoleProvider : SqlStandInProvider
    {
        public string[] GetAllRoles()
        {
            return Names("aspnet_Roles_GetAllRoles");
        }

        public bool RoleExists(string roleName)
        {
            // Role names are not validated here. The real SqlRoleProvider rejects null, empty or
            // comma-containing names with exceptions before calling the database.
            return Execute("aspnet_Roles_RoleExists", null, "@RoleName", roleName) == 1;
        }

        public void CreateRole(string roleName)
        {
            if (Execute("aspnet_Roles_CreateRole", null, "@RoleName", roleName) != 0)
                throw new ProviderException("Роль '" + roleName + "' уже существует.");
        }

        public bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            Int32 status = Execute("aspnet_Roles_DeleteRole", null, "@RoleName", roleName, "@DeleteOnlyIfRoleIsEmpty", throwOnPopulatedRole);
            if (status == 2)
                throw new ProviderException("В роли '" + roleName + "' есть пользователи.");
            return status == 0;
        }

        public bool IsUserInRole(string username, string roleName)
        {
            return Execute("aspnet_UsersInRoles_IsUserInRole", null, "@UserName", username, "@RoleName", roleName) == 1;
        }

        public void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            Int32 status = Execute("aspnet_UsersInRoles_AddUsersToRoles", null, "@UserNames", String.Join(",", usernames), "@RoleNames", String.Join(",", roleNames));
            if (status != 0)
                throw new ProviderException(status == 2 ? "Роль не найдена." : "Пользователь уже входит в роль.");
        }

        public void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            Int32 status = Execute("aspnet_UsersInRoles_RemoveUsersFromRoles", null, "@UserNames", String.Join(",", usernames), "@RoleNames", String.Join(",", roleNames));
            if (status != 0)
                throw new ProviderException(status == 1 ? "Пользователь не найден." : status == 2 ? "Роль не найдена." : "Пользователь не входит в роль.");
        }

        public string[] GetUsersInRole(string roleName)
        {
            return Names("aspnet_UsersInRoles_GetUsersInRoles", "@RoleName", roleName);
        }
    }
}

namespace System.Web.Profile
{
    /// <summary>
    /// Стенд SqlProfileProvider: свойства хранятся строками, имена - в виде "Имя:S:начало:длина:".
    /// </summary>
    internal class SqlProfileProvider : SqlStandInProvider
    {
        public void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            StringBuilder names = new StringBuilder();
            StringBuilder values = new StringBuilder();
            foreach (SettingsPropertyValue value in collection)
            {
                string text = value.PropertyValue == null ? null : value.SerializedValue as string;
                names.Append(value.Name + ":S:" + values.Length + ":" + (text == null ? -1 : text.Length) + ":");
                values.Append(text);
            }
            Execute("aspnet_Profile_SetProperties", null, "@UserName", context["UserName"], "@PropertyNames", names.ToString(),
                "@PropertyValuesString", values.ToString(), "@IsUserAnonymous", !(bool)context["IsAuthenticated"]);
        }

        public SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            List<object[]> rows = new List<object[]>();
            Execute("aspnet_Profile_GetProperties", rows, "@UserName", context["UserName"]);
            string[] names = rows.Count == 0 ? new string[0] : ((string)rows[0][0]).Split(':');

            SettingsPropertyValueCollection result = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection)
            {
                // Значение задается и когда его нет: иначе SettingsPropertyValue из Mono сериализует пустое свойство
                string text = null;
                for (Int32 i = 0; i + 3 < names.Length; i += 4)
                {
                    if (names[i] == property.Name && names[i + 3] != "-1")
                        text = ((string)rows[0][1]).Substring(Int32.Parse(names[i + 2]), Int32.Parse(names[i + 3]));
                }
                SettingsPropertyValue value = new SettingsPropertyValue(property);
                value.SerializedValue = text;
                result.Add(value);
            }
            return result;
        }

        public ProfileInfoCollection GetAllProfiles(ProfileAuthenticationOption authenticationOption, int pageIndex, int pageSize, out int totalRecords)
        {
            List<object[]> rows = new List<object[]>();
            Execute("aspnet_Profile_GetProfiles", rows, "@ProfileAuthOptions", (Int32)authenticationOption);
            ProfileInfoCollection profiles = new ProfileInfoCollection();
            foreach (object[] row in rows.Skip(pageIndex * pageSize).Take(pageSize))
                profiles.Add(new ProfileInfo((string)row[0], (bool)row[1], DateTime.MinValue, DateTime.MinValue, 0));
            totalRecords = rows.Count;
            return profiles;
        }

        public int DeleteProfiles(string[] usernames)
        {
            // This returns the procedure's return code. The real DeleteProfiles returns the number
            // of profiles deleted.
            return Execute("aspnet_Profile_DeleteProfiles", null, "@UserNames", String.Join(",", usernames));
        }
    }
}
