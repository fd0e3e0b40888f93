/*
 * Holds a role's name and its users, plus a description and function list parsed from one
 * semicolon-separated string. The role and UserInfo link to each other. AddUser and RemoveUser
 * update this role's list, then call the user's matching Second method. Each Second method changes
 * only its own side, so the pair never recurses. Users match by login, not by reference.
 */
using System;
using System.Collections.Generic;

namespace Modes.Security
{
    /// <summary>
    /// Предоставляет информацию о роли пользователя.
    /// </summary>
    public class RoleInfo
    {
        private RoleInfo() { }

        internal RoleInfo(string name, string description)
        {
            Name = name;
            Users = new List<UserInfo>();
            Functions = new List<string>();
            // For "Admins;Read;Write", Description becomes "Admins" and Functions gets "Read" and
            // "Write"; with no semicolon, Functions stays empty.
            string[] roleInfo = description.Split(new char[] { ';' });
            if (roleInfo.Length == 0)
                return;
            Description = roleInfo[0];
            for (var i = 1; i < roleInfo.Length; i++)
            {
                Functions.Add(roleInfo[i]);
            }
        }

        /// <summary>
        /// Возвращает/задает имя роли.
        /// </summary>
        public string Name
        {
            get;
            internal set;
        }

        /// <summary>
        /// Возвращает/задает описание роли.
        /// </summary>
        public string Description
        {
            get;
            internal set;
        }

        /// <summary>
        /// Возвращает/задает список пользователей.
        /// </summary>
        public List<UserInfo> Users
        {
            get;
            private set;
        }

        /// <summary>
        /// Возвращает/задает список функций.
        /// </summary>
        public List<string> Functions
        {
            get;
            private set;
        }

        internal void AddUser(UserInfo user)
        {
            if (user == null)
                return;
            foreach (var curUser in Users)
            {
                if (curUser.UserLogin == user.UserLogin)
                    return;
            }
            Users.Add(user);
            // Records the role on the user side through the one-sided method, so control does not
            // come back here.
            user.AddRoleSecond(this);
        }

        /// <summary>
        /// Reached from UserInfo.AddRole, which has already added the role on its side; this only
        /// adds to this role's list.
        /// </summary>
        internal void AddUserSecond(UserInfo user)
        {
            foreach (var curUser in Users)
            {
                if (curUser.UserLogin == user.UserLogin)
                    return;
            }
            Users.Add(user);
        }

        internal void RemoveUser(UserInfo user)
        {
            if (user == null)
                return;
            UserInfo userInfo = null;
            // The loop keeps the last user with an equal login, so it removes the stored instance
            // even when the argument is a different object.
            foreach (var curUser in Users)
            {
                if (curUser.UserLogin == user.UserLogin)
                {
                    userInfo = curUser;
                }
            }
            if (userInfo != null)
            {
                Users.Remove(userInfo);
            }
            // Runs even when no match was found here, so a link present only on the user side is
            // still cleared.
            user.RemoveRoleSecond(this);
        }

        internal void RemoveUserSecond(UserInfo user)
        {
            UserInfo userInfo = null;
            foreach (var curUser in Users)
            {
                if (curUser.UserLogin == user.UserLogin)
                {
                    userInfo = curUser;
                }
            }
            if (userInfo != null)
            {
                Users.Remove(userInfo);
            }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
