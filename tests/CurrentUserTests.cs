/*
 * Checks, without a database, that GetCurrentUserName gives the running account's name in lower
 * case and that the AspSqlRoleProvider constructor throws a plain Exception with a fixed message
 * when the data source is empty, the catalog is null or the application name is empty.
 */
using System;
using Xunit;

namespace Modes.Security.Tests
{
    public class CurrentUserTests
    {
        [Fact]
        public void CurrentUserNameIsTheRunningAccount()
        {
            Assert.Equal(Environment.UserName.ToLower(), AspSqlRoleProvider.GetCurrentUserName());
        }

        [Fact]
        public void EmptySettingsAreRefusedWithTheCodesMessage()
        {
            Assert.Equal("Не заданы параметры источника данных!",
                Assert.Throws<Exception>(() => new AspSqlRoleProvider(String.Empty, "db", "app", 30)).Message);
            Assert.Equal("Не заданы параметры источника данных!",
                Assert.Throws<Exception>(() => new AspSqlRoleProvider("localhost", null, "app", 30)).Message);
            Assert.Equal("Не задано приложение, от имени которого работает сервис!",
                Assert.Throws<Exception>(() => new AspSqlRoleProvider("localhost", "db", String.Empty, 30)).Message);
        }
    }
}
