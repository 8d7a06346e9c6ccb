/*
 * An Entity Framework 6 context over the dashboard database, with one DbSet per table and the
 * connection string named DashboardAppDataEntities from configuration. OnModelCreating keeps the
 * class names as table names. It also states the keys and relationships the conventions can't
 * infer: composite keys of link tables, many-to-many join tables with no entity class, and foreign
 * keys whose property names don't follow the class-plus-Id pattern. Entities not named there are
 * mapped by convention, for example an Id property as the key.
 */
namespace EDMs
{
    using System.Data.Entity;
    using System.Data.Entity.ModelConfiguration.Conventions;

    public partial class DashboardAppDataEntities : DbContext
    {
        /// <summary>
        /// A null initializer turns off EF's database creation and model checks, so the context
        /// works against the existing schema and never creates or changes it.
        /// </summary>
        static DashboardAppDataEntities()
        {
            Database.SetInitializer<DashboardAppDataEntities>(null);
        }

        /// <summary>
        /// With the "name=" form, EF must find a connection string of that name in the
        /// configuration file; it throws instead of falling back to a database named by convention.
        /// </summary>
        public DashboardAppDataEntities()
            : base("name=DashboardAppDataEntities")
        {
        }

        /// <summary>
        /// Each set maps to the table of the same name, because pluralizing is removed in
        /// OnModelCreating.
        /// </summary>
        public virtual DbSet<kpi_Areas> kpi_Areas { get; set; }
        public virtual DbSet<kpi_Dimentions> kpi_Dimentions { get; set; }
        public virtual DbSet<kpi_Kpi_Dimention> kpi_Kpi_Dimention { get; set; }
        public virtual DbSet<kpi_Kpis> kpi_Kpis { get; set; }
        public virtual DbSet<kpi_Projects> kpi_Projects { get; set; }
        public virtual DbSet<security_PermissionsInRoles> security_PermissionsInRoles { get; set; }
        public virtual DbSet<security_RoleAdmins> security_RoleAdmins { get; set; }
        public virtual DbSet<security_Roles> security_Roles { get; set; }
        public virtual DbSet<security_Users> security_Users { get; set; }
        public virtual DbSet<tbl_Alerts> tbl_Alerts { get; set; }
        public virtual DbSet<tbl_AppsLayout> tbl_AppsLayout { get; set; }
        public virtual DbSet<tbl_Cache> tbl_Cache { get; set; }
        public virtual DbSet<tbl_Cache_Datasource> tbl_Cache_Datasource { get; set; }
        public virtual DbSet<tbl_CancelQuery> tbl_CancelQuery { get; set; }
        public virtual DbSet<tbl_Charts> tbl_Charts { get; set; }
        public virtual DbSet<tbl_Comments> tbl_Comments { get; set; }
        public virtual DbSet<tbl_CustomCharts> tbl_CustomCharts { get; set; }
        public virtual DbSet<tbl_DataCompare> tbl_DataCompare { get; set; }
        public virtual DbSet<tbl_DatasourceInterRelation> tbl_DatasourceInterRelation { get; set; }
        public virtual DbSet<tbl_DatasourceInterRelationMeta> tbl_DatasourceInterRelationMeta { get; set; }
        public virtual DbSet<tbl_DataSources> tbl_DataSources { get; set; }
        public virtual DbSet<tbl_FavoriteMenus> tbl_FavoriteMenus { get; set; }
        public virtual DbSet<tbl_FileCache> tbl_FileCache { get; set; }
        public virtual DbSet<tbl_Files> tbl_Files { get; set; }
        public virtual DbSet<tbl_FormBackups> tbl_FormBackups { get; set; }
        public virtual DbSet<tbl_Forms> tbl_Forms { get; set; }
        public virtual DbSet<tbl_GlobalVariables> tbl_GlobalVariables { get; set; }
        public virtual DbSet<tbl_IntervalFetchHistory> tbl_IntervalFetchHistory { get; set; }
        public virtual DbSet<tbl_License> tbl_License { get; set; }
        public virtual DbSet<tbl_Location_Ip> tbl_Location_Ip { get; set; }
        public virtual DbSet<tbl_LoginHistory> tbl_LoginHistory { get; set; }
        public virtual DbSet<tbl_LoginPageLogo> tbl_LoginPageLogo { get; set; }
        public virtual DbSet<tbl_Logs> tbl_Logs { get; set; }
        public virtual DbSet<tbl_MainMenus> tbl_MainMenus { get; set; }
        public virtual DbSet<tbl_MapData> tbl_MapData { get; set; }
        public virtual DbSet<tbl_Menu_Chart> tbl_Menu_Chart { get; set; }
        public virtual DbSet<tbl_Menu_Form> tbl_Menu_Form { get; set; }
        public virtual DbSet<tbl_Menu_MenuCategory> tbl_Menu_MenuCategory { get; set; }
        public virtual DbSet<tbl_MenuCategories> tbl_MenuCategories { get; set; }
        public virtual DbSet<tbl_Menus> tbl_Menus { get; set; }
        public virtual DbSet<tbl_Messages> tbl_Messages { get; set; }
        public virtual DbSet<tbl_MostRecentMenus> tbl_MostRecentMenus { get; set; }
        public virtual DbSet<tbl_NotificationEvents> tbl_NotificationEvents { get; set; }
        public virtual DbSet<tbl_NotificationEvents_AlertTypes> tbl_NotificationEvents_AlertTypes { get; set; }
        public virtual DbSet<tbl_NotificationEvents_EventsTypes> tbl_NotificationEvents_EventsTypes { get; set; }
        public virtual DbSet<tbl_Notifications> tbl_Notifications { get; set; }
        public virtual DbSet<tbl_OlapCalculatedColumn> tbl_OlapCalculatedColumn { get; set; }
        public virtual DbSet<tbl_OlapCalculatedTables> tbl_OlapCalculatedTables { get; set; }
        public virtual DbSet<tbl_OnlineUsers> tbl_OnlineUsers { get; set; }
        public virtual DbSet<tbl_Packages> tbl_Packages { get; set; }
        public virtual DbSet<tbl_PublishDashboard> tbl_PublishDashboard { get; set; }
        public virtual DbSet<tbl_PublishForm> tbl_PublishForm { get; set; }
        public virtual DbSet<tbl_ReportTemplates> tbl_ReportTemplates { get; set; }
        public virtual DbSet<tbl_Sessions> tbl_Sessions { get; set; }
        public virtual DbSet<tbl_Settings> tbl_Settings { get; set; }
        public virtual DbSet<tbl_SyncUserVariables> tbl_SyncUserVariables { get; set; }
        public virtual DbSet<tbl_Themes> tbl_Themes { get; set; }
        public virtual DbSet<tbl_UserComments> tbl_UserComments { get; set; }
        public virtual DbSet<tbl_Version> tbl_Version { get; set; }
        public virtual DbSet<tbl_Versions> tbl_Versions { get; set; }
        public virtual DbSet<wrk_WorkflowInitiators> wrk_WorkflowInitiators { get; set; }
        public virtual DbSet<wrk_WorkflowInstances> wrk_WorkflowInstances { get; set; }
        public virtual DbSet<wrk_WorkflowInstancesHistory> wrk_WorkflowInstancesHistory { get; set; }
        public virtual DbSet<wrk_WorkflowAssignees> wrk_WorkflowAssignees { get; set; }
        public virtual DbSet<wrk_Workflows> wrk_Workflows { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Keeps each table name exactly the class name, which EF would otherwise pluralize.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();

            // Users and roles are many-to-many through security_UsersInRoles, which has no entity
            // class. The left key UserId belongs to the user side and the right key RoleId to the
            // role side, and both entities expose the other as a collection.
            modelBuilder.Entity<security_Users>()
                .HasMany(e => e.security_Roles)
                .WithMany(e => e.security_Users)
                .Map(m => m.ToTable("security_UsersInRoles").MapLeftKey("UserId").MapRightKey("RoleId"));

            // A data source can feed many charts and a chart can draw on many data sources, joined
            // through tbl_DataSource_Chart by DataSourceId and ChartId.
            modelBuilder.Entity<tbl_DataSources>()
                .HasMany(e => e.tbl_Charts)
                .WithMany(e => e.tbl_DataSources)
                .Map(m => m.ToTable("tbl_DataSource_Chart").MapLeftKey("DataSourceId").MapRightKey("ChartId"));

            // Notification events reach their users through their own join table. WithMany()
            // without an argument leaves users with no collection pointing back to the events.
            modelBuilder.Entity<tbl_NotificationEvents>()
                .HasMany(e => e.security_Users)
                .WithMany()
                .Map(m => m.ToTable("tbl_NotificationEvents_Users").MapLeftKey("NotificationEventId").MapRightKey("UserId"));

            // Roles are attached to events in the same one-sided way, through a join table by
            // RoleId.
            modelBuilder.Entity<tbl_NotificationEvents>()
                .HasMany(e => e.security_Roles)
                .WithMany()
                .Map(m => m.ToTable("tbl_NotificationEvents_Roles").MapLeftKey("NotificationEventId").MapRightKey("RoleId"));

            // Alert types are rows keyed by event and type together, so one event holds each alert
            // type at most once.
            modelBuilder.Entity<tbl_NotificationEvents_AlertTypes>()
                .HasKey(e => new { e.NotificationEventId, e.AlertType });
            // The event id is required on each alert-type row, and only the event side has a
            // navigation.
            modelBuilder.Entity<tbl_NotificationEvents>()
                .HasMany(e => e.tbl_NotificationEvents_AlertTypes)
                .WithRequired()
                .HasForeignKey(e => e.NotificationEventId);

            // Event types follow the same pattern: keyed by event and type together, so each type
            // appears once per event.
            modelBuilder.Entity<tbl_NotificationEvents_EventsTypes>()
                .HasKey(e => new { e.NotificationEventId, e.EventType });
            modelBuilder.Entity<tbl_NotificationEvents>()
                .HasMany(e => e.tbl_NotificationEvents_EventsTypes)
                .WithRequired()
                .HasForeignKey(e => e.NotificationEventId);

            // A cache's data sources are rows keyed by the pair CacheId and DatasourceId. CacheId
            // ties each row to its tbl_Cache, which holds the collection; the data source has no
            // navigation here.
            modelBuilder.Entity<tbl_Cache_Datasource>()
                .HasKey(e => new { e.CacheId, e.DatasourceId });
            modelBuilder.Entity<tbl_Cache>()
                .HasMany(e => e.tbl_Cache_Datasource)
                .WithRequired()
                .HasForeignKey(e => e.CacheId);

            // The KPI-dimension link is an entity of its own, keyed by both ids, so a KPI holds a
            // collection of links.
            modelBuilder.Entity<kpi_Kpi_Dimention>()
                .HasKey(e => new { e.kpiId, e.DimentionId });
            modelBuilder.Entity<kpi_Kpi_Dimention>()
                .HasRequired(e => e.kpi_Kpis)
                .WithMany(e => e.kpi_Kpi_Dimention)
                .HasForeignKey(e => e.kpiId);
            // Each link must point to a dimension, and dimensions keep no collection of their
            // links.
            modelBuilder.Entity<kpi_Kpi_Dimention>()
                .HasRequired(e => e.kpi_Dimentions)
                .WithMany()
                .HasForeignKey(e => e.DimentionId);

            // Menus and categories are linked by rows keyed by both ids. A menu holds the
            // collection of its links, and each link requires its category, which holds none back.
            modelBuilder.Entity<tbl_Menu_MenuCategory>()
                .HasKey(e => new { e.MenuId, e.MenuCategoryId });
            modelBuilder.Entity<tbl_Menus>()
                .HasMany(e => e.tbl_Menu_MenuCategory)
                .WithRequired()
                .HasForeignKey(e => e.MenuId);
            modelBuilder.Entity<tbl_Menu_MenuCategory>()
                .HasRequired(e => e.tbl_MenuCategories)
                .WithMany()
                .HasForeignKey(e => e.MenuCategoryId);

            // A category may have no main menu; MainMenuId is its optional foreign key, and main
            // menus keep no list of categories.
            modelBuilder.Entity<tbl_MenuCategories>()
                .HasOptional(e => e.tbl_MainMenus)
                .WithMany()
                .HasForeignKey(e => e.MainMenuId);

            // A menu-chart link requires both its chart and its menu, and both of those keep a
            // collection of their links.
            modelBuilder.Entity<tbl_Menu_Chart>()
                .HasRequired(e => e.tbl_Charts)
                .WithMany(e => e.tbl_Menu_Chart)
                .HasForeignKey(e => e.ChartId);
            modelBuilder.Entity<tbl_Menu_Chart>()
                .HasRequired(e => e.tbl_Menus)
                .WithMany(e => e.tbl_Menu_Chart)
                .HasForeignKey(e => e.MenuId);

            // A menu-form link requires its form, and forms keep no collection of links.
            modelBuilder.Entity<tbl_Menu_Form>()
                .HasRequired(e => e.tbl_Forms)
                .WithMany()
                .HasForeignKey(e => e.FormId);

            // A comment's owner is optional and held in Owner, with security_Users1 as the
            // navigation.
            modelBuilder.Entity<tbl_Comments>()
                .HasOptional(e => e.security_Users1)
                .WithMany()
                .HasForeignKey(e => e.Owner);
            // Replies point to their parent comment through the optional ParentId, and
            // tbl_Comments1 is the collection of a comment's replies.
            modelBuilder.Entity<tbl_Comments>()
                .HasMany(e => e.tbl_Comments1)
                .WithOptional()
                .HasForeignKey(e => e.ParentId);

            // Each role-admin row requires its role through RoleId, and roles keep no collection
            // of these rows.
            modelBuilder.Entity<security_RoleAdmins>()
                .HasRequired(e => e.security_Roles)
                .WithMany()
                .HasForeignKey(e => e.RoleId);
            // UserId ties each role-admin row to a user, whose security_RoleAdmins collection
            // lists them.
            modelBuilder.Entity<security_Users>()
                .HasMany(e => e.security_RoleAdmins)
                .WithRequired()
                .HasForeignKey(e => e.UserId);

            // Each online-user row requires its user through UserId.
            modelBuilder.Entity<tbl_OnlineUsers>()
                .HasRequired(e => e.security_Users)
                .WithMany()
                .HasForeignKey(e => e.UserId);

            // Initiators link to their workflow through ProcessId, which is the foreign key
            // despite its name, and the workflow holds the collection.
            modelBuilder.Entity<wrk_WorkflowInitiators>()
                .HasRequired(e => e.wrk_Workflows)
                .WithMany(e => e.wrk_WorkflowInitiators)
                .HasForeignKey(e => e.ProcessId);

            // A version row requires its user, held in the lowercase user property.
            modelBuilder.Entity<tbl_Versions>()
                .HasRequired(e => e.security_Users)
                .WithMany()
                .HasForeignKey(e => e.user);
        }
    }
}
