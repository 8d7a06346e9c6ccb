using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using EDMs;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// The entity model as the controllers use it, on the SQL Server replacement.
    /// </summary>
    public class DatabaseTests
    {
        [Fact]
        public void RowWithNavigationIsAddedFoundUpdatedAndRemoved()
        {
            int userId;
            using (var db = new DashboardAppDataEntities())
            using (var transaction = db.Database.BeginTransaction())
            {
                var role = new security_Roles { RoleName = "db-test-role", Type = 1 };
                var user = new security_Users { Username = "db-test-user", FirstName = "A", ExpireTime = new DateTime(2030, 1, 2, 3, 4, 5) };
                user.security_Roles.Add(role);
                db.security_Users.Add(user);
                db.SaveChanges();
                transaction.Commit();
                userId = user.Id;
                Assert.True(userId > 0 && role.Id > 0);
            }
            using (var db = new DashboardAppDataEntities())
            {
                var user = db.security_Users.Include(m => m.security_Roles).Single(m => m.Id == userId);
                Assert.Equal("db-test-role", user.security_Roles.Single().RoleName);
                Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5), user.ExpireTime);
                user.FirstName = "B";
                db.SaveChanges();
            }
            using (var db = new DashboardAppDataEntities())
            {
                var user = db.security_Users.Find(userId);
                Assert.Equal("B", user.FirstName);
                db.security_Roles.RemoveRange(user.security_Roles.ToList());
                db.security_Users.Remove(user);
                db.SaveChanges();
                Assert.False(db.security_Users.Any(m => m.Id == userId));
                Assert.False(db.security_Roles.Any(m => m.RoleName == "db-test-role"));
            }
        }

        [Fact]
        public void RolledBackTransactionLeavesNoRow()
        {
            using (var db = new DashboardAppDataEntities())
            {
                using (var transaction = db.Database.BeginTransaction())
                {
                    db.tbl_MainMenus.Add(new tbl_MainMenus { Name = "rolled-back", Type = 2 });
                    db.SaveChanges();
                    transaction.Rollback();
                }
                Assert.False(db.tbl_MainMenus.Any(m => m.Name == "rolled-back"));
            }
        }

        [Fact]
        public void SqlQueryTakesSqlParameters()
        {
            using (var db = new DashboardAppDataEntities())
            {
                db.tbl_MainMenus.Add(new tbl_MainMenus { Name = "param-a", Type = 2, Parent = 7 });
                db.tbl_MainMenus.Add(new tbl_MainMenus { Name = "param-b", Type = 2, Parent = 8 });
                db.SaveChanges();
                var names = db.Database.SqlQuery<string>("select Name from dbo.tbl_MainMenus where Parent = @p and Name like N'param-%'",
                    new SqlParameter("p", 8)).ToList();
                Assert.Equal(new[] { "param-b" }, names);
            }
        }

        public class GetModel
        {
            public int id { get; set; }
            public string name { get; set; }
        }

        [Fact]
        public void MainMenusParentsQueryRunsAsWritten()
        {
            using (var db = new DashboardAppDataEntities())
            {
                var root = new tbl_MainMenus { Name = "cte-root", Type = 2 };
                db.tbl_MainMenus.Add(root);
                db.SaveChanges();
                var child = new tbl_MainMenus { Name = "cte-child", Type = 2, Parent = root.Id };
                db.tbl_MainMenus.Add(child);
                db.SaveChanges();

                // The statement of MainMenusController.getParents.
                var parents = db.Database.SqlQuery<GetModel>(string.Format(@"
                                                WITH CTE
                                                     AS (SELECT id AS x, *
                                                         FROM dbo.tbl_mainmenus
                                                         WHERE id IN({0})
                                                         UNION ALL
                                                         SELECT b.x, a.*
                                                         FROM dbo.tbl_mainmenus a
                                                              INNER JOIN cte b ON b.parent = a.id)
                                                     SELECT r.name as name, r.Id AS id
                                                     FROM cte r
                                                     --WHERE r.id != r.x;
                            ", string.Join(", ", new List<int> { child.Id }))).ToList();
                Assert.Equal(new[] { "cte-child", "cte-root" }, parents.Select(m => m.name).OrderBy(m => m));
                Assert.Contains(parents, m => m.id == root.Id);
            }
        }

        [Fact]
        public void SqlErrorReachesTheCallerAsSqlException()
        {
            using (var db = new DashboardAppDataEntities())
            {
                Assert.Throws<SqlException>(() => db.Database.SqlQuery<int>("select Id from dbo.tbl_NoSuchTable").ToList());
                Assert.Equal(0, db.Database.SqlQuery<int>("select count(*) from dbo.tbl_Logs where Id < 0").Single());
            }
        }
    }
}
