using System;

namespace Modes.Security
{
    /// <summary>
    /// Предоставляет информацию о пользователе каталога (домена).
    /// </summary>
    public class ADUserInfo
    {
        private ADUserInfo() { }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="pathName">Логин пользователя вида домен\пользователь</param>
        /// <param name="sid">Идентификатор безопасности (не хранится)</param>
        /// <param name="guid">Идентификатор объекта каталога (не хранится)</param>
        /// <param name="name">Имя пользователя</param>
        /// <param name="description">Описание (должность) пользователя</param>
        /// <param name="isGroup">Признак группы (не хранится)</param>
        public ADUserInfo(string pathName, string sid, string guid, string name, string description, bool isGroup)
        {
            PathName = pathName;
            Name = name;
            Description = description;
        }

        /// <summary>
        /// Возвращает/задает логин пользователя.
        /// </summary>
        public string PathName { get; internal set; }

        /// <summary>
        /// Возвращает/задает имя пользователя.
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// Возвращает/задает описание (должность) пользователя.
        /// </summary>
        public string Description { get; internal set; }
    }
}
