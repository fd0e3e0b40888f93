using System;
using System.Collections.Generic;

namespace Modes.Security
{
    /// <summary>
    /// Предоставляет информацию о пользователе.
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// Private, so instances can only be built through the internal constructor.
        /// </summary>
        private UserInfo() { }

        internal UserInfo(string login, int userId, string name, string description, string email, string phone, string comment, bool inDataBase, bool isLocalUser)
        {
            InDataBase = inDataBase;
            UserLogin = login;
            Name = name;
            Description = description;
            Email = email;
            Phone = phone;
            Comment = comment;
            IsLocalUser = isLocalUser;
            UserId = userId;
            Roles = new List<RoleInfo>();

            // The optional text fields are turned from null into empty strings so readers need not
            // check them. UserLogin is kept as given. Password is not set here, so it starts as
            // null.
            if (Name == null)
                Name = String.Empty;
            if (Description == null)
                Description = String.Empty;
            if (Email == null)
                Email = String.Empty;
            if (Phone == null)
                Phone = String.Empty;
            if (Comment == null)
                Comment = String.Empty;
        }

        /// <summary>
        /// Возвращает/задает признак хранения пользователя в SQL или он входит в группу доступа не касающуюся нашего приложения.
        /// </summary>
        public bool InDataBase { get; internal set; }

        /// <summary>
        /// Возвращает/задает логин пользователя.
        /// </summary>
        public string UserLogin { get; internal set; }

        /// <summary>
        /// Возвращает/задает ID пользователя.
        /// </summary>
        public int UserId { get; internal set; }

        /// <summary>
        /// Возвращает/задает имя пользователя.
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// Возвращает/задает Email пользователя.
        /// </summary>
        public string Email { get; internal set; }

        /// <summary>
        /// Возвращает/задает телефон пользователя.
        /// </summary>
        public string Phone { get; internal set; }

        /// <summary>
        /// Возвращает/задает должность пользователя.
        /// </summary>
        public string Description { get; internal set; }

        /// <summary>
        /// Возвращает/задает комментарий.
        /// </summary>
        public string Comment { get; internal set; }

        /// <summary>
        /// Возвращает/задает пароль пользователя.
        /// </summary>
        public string Password { get; internal set; }

        /// <summary>
        /// Возвращает/задает признак того хранится ли данный пользователь в локальной базе паролей или в домене.
        /// </summary>
        public bool IsLocalUser { get; internal set; }

        /// <summary>
        /// Возвращает/задает группы доступа пользователя.
        /// </summary>
        public List<RoleInfo> Roles { get; private set; }

        /// <summary>
        /// Roles are matched by Name. If this user already holds a role with that name, the method
        /// returns before touching the role, so a pair linked on one side only stays that way.
        /// </summary>
        internal void AddRole(RoleInfo role)
        {
            if (role == null)
                return;
            foreach (var curRole in Roles)
            {
                if (curRole.Name == role.Name)
                    return;
            }
            Roles.Add(role);
            // AddUserSecond only updates the role's list and never calls back, which keeps the
            // two-way link from recursing.
            role.AddUserSecond(this);
        }

        /// <summary>
        /// This is the reverse half of RoleInfo.AddUser and changes only this user's list.
        /// </summary>
        internal void AddRoleSecond(RoleInfo role)
        {
            if (role == null)
                return;
            foreach (var curRole in Roles)
            {
                if (curRole.Name == role.Name)
                    return;
            }
            Roles.Add(role);
        }

        /// <summary>
        /// The role's side is unlinked even when no matching entry was found here. Only the last
        /// entry with that name is removed.
        /// </summary>
        internal void RemoveRole(RoleInfo role)
        {
            if (role == null)
                return;
            RoleInfo roleinfo = null;
            foreach (var curRole in Roles)
            {
                if (curRole.Name == role.Name)
                {
                    roleinfo = curRole;
                }
            }
            if (roleinfo != null)
            {
                Roles.Remove(roleinfo);
            }
            role.RemoveUserSecond(this);
        }

        /// <summary>
        /// This is the reverse half of RoleInfo.RemoveUser and changes only this user's list.
        /// </summary>
        internal void RemoveRoleSecond(RoleInfo role)
        {
            RoleInfo roleinfo = null;
            foreach (var curRole in Roles)
            {
                if (curRole.Name == role.Name)
                {
                    roleinfo = curRole;
                }
            }
            if (roleinfo != null)
            {
                Roles.Remove(roleinfo);
            }
        }

        public override string ToString()
        {
            return UserLogin;
        }
    }
}
