CREATE TABLE [dbo].[kpi_Areas] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    [Desc] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_kpi_Areas] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[kpi_Dimentions] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    [Desc] NVARCHAR(MAX) NULL,
    [CreateDate] DATETIME NULL,
    [Owner] INT NULL,
    [EditDate] DATETIME NULL,
    [EditUser] INT NULL,
    CONSTRAINT [PK_kpi_Dimentions] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[kpi_Kpis] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    [Desc] NVARCHAR(MAX) NULL,
    [Project] INT NULL,
    [Parent] INT NULL,
    [Period] NVARCHAR(MAX) NULL,
    [Aggregation] NVARCHAR(MAX) NULL,
    [Weight] FLOAT NULL,
    [DataMode] NVARCHAR(MAX) NULL,
    [Link] INT NULL,
    [Start] DATETIME NULL,
    [End] DATETIME NULL,
    [Detail] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_kpi_Kpis] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[kpi_Kpi_Dimention] (
    [kpiId] INT NOT NULL,
    [DimentionId] INT NOT NULL,
    CONSTRAINT [PK_kpi_Kpi_Dimention] PRIMARY KEY ([kpiId], [DimentionId]),
    CONSTRAINT [FK_kpi_Kpi_Dimention_kpi_Kpis] FOREIGN KEY ([kpiId]) REFERENCES [dbo].[kpi_Kpis] ([Id]) ON DELETE CASCADE,
    CONSTRAINT [FK_kpi_Kpi_Dimention_kpi_Dimentions] FOREIGN KEY ([DimentionId]) REFERENCES [dbo].[kpi_Dimentions] ([Id]) ON DELETE CASCADE
)
GO

CREATE TABLE [dbo].[kpi_Projects] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_kpi_Projects] PRIMARY KEY ([Id])
)
GO

-- An indicator's values (from its chart, see KpiManagementController): one row per value,
-- with a column of its own for each dimension (kpi_Dimentions.Name), added and dropped with it.
CREATE TABLE [dbo].[kpi_Values] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [KpiId] INT NOT NULL,
    [Value] FLOAT NULL,
    [PersianDate] NVARCHAR(10) NULL,
    [Date] DATETIME NULL,
    [Time] NVARCHAR(8) NULL,
    CONSTRAINT [PK_kpi_Values] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[security_PermissionsInRoles] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [RoleId] INT NOT NULL,
    [ObjectType] INT NOT NULL,
    [ObjectId] INT NOT NULL,
    [Action] INT NOT NULL,
    CONSTRAINT [PK_security_PermissionsInRoles] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[security_RoleAdmins] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [UserId] INT NOT NULL,
    [RoleId] INT NOT NULL,
    CONSTRAINT [PK_security_RoleAdmins] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[security_Roles] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [RoleName] NVARCHAR(MAX) NULL,
    [Detail] NVARCHAR(MAX) NULL,
    [ParentRole] INT NULL,
    [Type] INT NOT NULL,
    CONSTRAINT [PK_security_Roles] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[security_Users] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Username] NVARCHAR(MAX) NULL,
    [Password] NVARCHAR(MAX) NULL,
    [PAsswordSalt] NVARCHAR(MAX) NULL,
    [FirstName] NVARCHAR(MAX) NULL,
    [LastName] NVARCHAR(MAX) NULL,
    [Email] NVARCHAR(MAX) NULL,
    [Mobile] NVARCHAR(MAX) NULL,
    [Organization] NVARCHAR(MAX) NULL,
    [Type] INT NOT NULL,
    [State] INT NOT NULL,
    [AccessType] INT NOT NULL,
    [ForceChangePass] BIT NOT NULL,
    [PasswordPolicy] BIT NOT NULL,
    [ExpireTime] DATETIME NULL,
    [sessionTime] INT NULL,
    [Properties] NVARCHAR(MAX) NULL,
    [Detail] NVARCHAR(MAX) NULL,
    [Sign] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_security_Users] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_AppsLayout] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [parent] INT NOT NULL,
    [layout] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_AppsLayout] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_Cache] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [ChartId] INT NOT NULL,
    [Hash] NVARCHAR(MAX) NULL,
    [Result] NVARCHAR(MAX) NULL,
    [createDate] DATETIME NOT NULL,
    CONSTRAINT [PK_tbl_Cache] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_Cache_Datasource] (
    [CacheId] INT NOT NULL,
    [DatasourceId] INT NOT NULL,
    CONSTRAINT [PK_tbl_Cache_Datasource] PRIMARY KEY ([CacheId], [DatasourceId])
)
GO

CREATE TABLE [dbo].[tbl_CancelQuery] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [dataSourceId] INT NOT NULL,
    [MSOLAP] NVARCHAR(MAX) NULL,
    [Query] NVARCHAR(MAX) NULL,
    [ProcessId] BIGINT NOT NULL,
    CONSTRAINT [PK_tbl_CancelQuery] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_Charts] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    [Uniquename] NVARCHAR(MAX) NULL,
    [Description] NVARCHAR(MAX) NULL,
    [Type] INT NOT NULL,
    [IsCustom] BIT NOT NULL,
    [Detail] NVARCHAR(MAX) NULL,
    [Hierarchies] NVARCHAR(MAX) NULL,
    [SeriesLevel] NVARCHAR(MAX) NULL,
    [Provisions] NVARCHAR(MAX) NULL,
    [Kpis] NVARCHAR(MAX) NULL,
    [Measurs] NVARCHAR(MAX) NULL,
    [CubeName] NVARCHAR(MAX) NULL,
    [DatasourceId] INT NULL,
    [PackageId] INT NULL,
    [UserId] INT NULL,
    [OwnerUser] INT NULL,
    [PublicId] NVARCHAR(MAX) NULL,
    [Version] INT NOT NULL,
    [LastVersionChartId] INT NULL,
    [LastModifiedTime] DATETIME NULL,
    [Trash] BIT NOT NULL,
    [ExportApi] BIT NOT NULL,
    [Sign] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_Charts] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_Comments] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [ChartId] INT NOT NULL,
    [ChartVersion] INT NOT NULL,
    [DashboardId] INT NOT NULL,
    [DashboardVersion] INT NOT NULL,
    [DatasourceId] INT NOT NULL,
    [DatasourceVersion] INT NOT NULL,
    [WhereHash] NVARCHAR(MAX) NULL,
    [Data] NVARCHAR(MAX) NULL,
    [Dimention] NVARCHAR(MAX) NULL,
    [Filters] NVARCHAR(MAX) NULL,
    [Owner] INT NULL,
    [Comment] NVARCHAR(MAX) NULL,
    [ParentId] INT NULL,
    [CreateDate] DATETIME NOT NULL,
    [EditedDate] DATETIME NOT NULL,
    [Label] NVARCHAR(MAX) NULL,
    [Measure] NVARCHAR(MAX) NULL,
    [Value] FLOAT NULL,
    CONSTRAINT [PK_tbl_Comments] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_CustomCharts] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_CustomCharts] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_DataCompare] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Date] DATETIME NOT NULL,
    [detail] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_DataCompare] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_DatasourceInterRelation] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [DatasourceInterRelationMetaId] INT NOT NULL,
    [LeftDatasourceId] INT NOT NULL,
    [LeftColumnName] NVARCHAR(MAX) NULL,
    [RightDatasourceId] INT NOT NULL,
    [RightColumnName] NVARCHAR(MAX) NULL,
    [Operand] NVARCHAR(MAX) NULL,
    [JoinType] NVARCHAR(MAX) NULL,
    [Cardinality] INT NOT NULL,
    [Direction] INT NOT NULL,
    [IsActive] BIT NOT NULL,
    CONSTRAINT [PK_tbl_DatasourceInterRelation] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_DatasourceInterRelationMeta] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    [Data] NVARCHAR(MAX) NULL,
    [PackageId] INT NULL,
    CONSTRAINT [PK_tbl_DatasourceInterRelationMeta] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_DataSources] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    [TableName] NVARCHAR(MAX) NULL,
    [Type] INT NOT NULL,
    [ModelType] INT NOT NULL,
    [SystemType] INT NOT NULL,
    [Status] INT NOT NULL,
    [Detail] NVARCHAR(MAX) NULL,
    [FormDetail] NVARCHAR(MAX) NULL,
    [MetaInfo] NVARCHAR(MAX) NULL,
    [Schema] NVARCHAR(MAX) NULL,
    [SchemaExtra] NVARCHAR(MAX) NULL,
    [Schedule] NVARCHAR(MAX) NULL,
    [AutoReresh] INT NOT NULL,
    [UniqueId] NVARCHAR(MAX) NULL,
    [Owner] INT NULL,
    [PackageId] INT NULL,
    [Version] INT NOT NULL,
    [CreateDate] DATETIME NOT NULL,
    [UpdateDate] DATETIME NULL,
    [LastRefresh] DATETIME NULL,
    [Trash] BIT NOT NULL,
    [Sign] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_DataSources] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_FavoriteMenus] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [MenuId] INT NOT NULL,
    [userId] INT NOT NULL,
    [date] DATETIME NOT NULL,
    CONSTRAINT [PK_tbl_FavoriteMenus] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_FileCache] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [GUID] UNIQUEIDENTIFIER NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    [Username] NVARCHAR(MAX) NULL,
    [Type] INT NOT NULL,
    [Data] VARBINARY(MAX) NULL,
    [Date] DATETIME NOT NULL,
    CONSTRAINT [PK_tbl_FileCache] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_Files] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [FileName] NVARCHAR(MAX) NULL,
    [Type] INT NULL,
    [Data] VARBINARY(MAX) NULL,
    [Username] NVARCHAR(MAX) NULL,
    [DateTime] DATETIME NULL,
    [GUID] UNIQUEIDENTIFIER NULL,
    CONSTRAINT [PK_tbl_Files] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_FormBackups] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL,
    [FormId] BIGINT NULL,
    [Parent] BIGINT NULL,
    [Date] DATETIME NULL,
    [Model] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_FormBackups] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_Forms] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    [TableName] NVARCHAR(MAX) NULL,
    [UrlName] NVARCHAR(MAX) NULL,
    [Detail] NVARCHAR(MAX) NULL,
    [SystemType] INT NOT NULL,
    [PackageId] INT NULL,
    [Publish] BIT NOT NULL,
    [EditedDate] DATETIME NULL,
    [Sign] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_Forms] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_GlobalVariables] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    [Scope] INT NOT NULL,
    [ValuesType] INT NOT NULL,
    [DefaultValue] NVARCHAR(MAX) NULL,
    [Value] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_GlobalVariables] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_IntervalFetchHistory] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [DatasourceId] INT NOT NULL,
    [From] NVARCHAR(MAX) NULL,
    [To] NVARCHAR(MAX) NULL,
    [ExecuteDate] DATETIME NOT NULL,
    [Duration] INT NULL,
    [EffectedRows] INT NULL,
    CONSTRAINT [PK_tbl_IntervalFetchHistory] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_License] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Data] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_License] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_Location_Ip] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Country] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_Location_Ip] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_LoginHistory] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [username] NVARCHAR(MAX) NULL,
    [Date] DATETIME NOT NULL,
    [result] INT NULL,
    CONSTRAINT [PK_tbl_LoginHistory] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_LoginPageLogo] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [LogoId] INT NOT NULL,
    [Url] NVARCHAR(MAX) NULL,
    [Description] NVARCHAR(MAX) NULL,
    [userId] INT NOT NULL,
    [date] DATETIME NOT NULL,
    CONSTRAINT [PK_tbl_LoginPageLogo] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_Logs] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Date] DATETIME NULL,
    [Time] TIME NULL,
    [Username] NVARCHAR(MAX) NULL,
    [ClientIp] NVARCHAR(MAX) NULL,
    [ClientAgent] NVARCHAR(MAX) NULL,
    [Subject] NVARCHAR(MAX) NULL,
    [Operation] NVARCHAR(MAX) NULL,
    [ResultCode] NVARCHAR(MAX) NULL,
    [EntityType] NVARCHAR(MAX) NULL,
    [Detail] NVARCHAR(MAX) NULL,
    [Sign] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_Logs] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_MainMenus] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    [Type] INT NOT NULL,
    [Parent] INT NOT NULL,
    [Detail] NVARCHAR(MAX) NULL,
    [Owner] INT NULL,
    [CreateDate] DATETIME NULL,
    [UpdateUser] INT NULL,
    [UpdateDate] DATETIME NULL,
    CONSTRAINT [PK_tbl_MainMenus] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_MapData] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    [Data] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_MapData] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_Menu_Chart] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [MenuId] INT NOT NULL,
    [ChartId] INT NOT NULL,
    CONSTRAINT [PK_tbl_Menu_Chart] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_Menu_Form] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [MenuId] INT NOT NULL,
    [FormId] INT NOT NULL,
    CONSTRAINT [PK_tbl_Menu_Form] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_Menu_MenuCategory] (
    [MenuId] INT NOT NULL,
    [MenuCategoryId] INT NOT NULL,
    [Order] INT NOT NULL,
    CONSTRAINT [PK_tbl_Menu_MenuCategory] PRIMARY KEY ([MenuId], [MenuCategoryId])
)
GO

CREATE TABLE [dbo].[tbl_MenuCategories] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    [Type] INT NOT NULL,
    [Order] INT NOT NULL,
    [MainMenuId] INT NULL,
    CONSTRAINT [PK_tbl_MenuCategories] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_Menus] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    [Type] INT NOT NULL,
    [Link] NVARCHAR(MAX) NULL,
    [Detail] NVARCHAR(MAX) NULL,
    [Order] INT NOT NULL,
    [MenuCategoryId] INT NOT NULL,
    [Active] BIT NOT NULL,
    [ShowWhenInactive] BIT NOT NULL,
    [showTitle] BIT NOT NULL,
    [showTitleFullscreen] BIT NOT NULL,
    [Purpose] NVARCHAR(MAX) NULL,
    [BusinessBranch] NVARCHAR(MAX) NULL,
    [BusinessSubBranch] NVARCHAR(MAX) NULL,
    [Analyst] INT NULL,
    [Owner] INT NULL,
    [CreateDate] DATETIME NULL,
    [UpdateDate] DATETIME NULL,
    [Sign] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_Menus] PRIMARY KEY ([Id])
)
GO

-- The scheduled alerts of the charts (tbl_Charts.Detail chartProp.alerts), one row per alert
-- with a schedule, and the job that checks it.
CREATE TABLE [dbo].[tbl_Alerts] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [ChartId] INT NOT NULL,
    [AlertId] INT NOT NULL,
    [Title] NVARCHAR(MAX) NULL,
    [Type] NVARCHAR(50) NULL,
    [Schedule] NVARCHAR(MAX) NULL,
    [JobGuid] NVARCHAR(50) NULL,
    [Date] DATETIME NOT NULL,
    CONSTRAINT [PK_tbl_Alerts] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_Messages] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [ObjectType] INT NOT NULL,
    [ObjectId] INT NOT NULL,
    [Lang] INT NOT NULL,
    [Message] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_Messages] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_MostRecentMenus] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [MenuId] INT NOT NULL,
    [userId] INT NOT NULL,
    [date] DATETIME NOT NULL,
    CONSTRAINT [PK_tbl_MostRecentMenus] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_NotificationEvents] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [ObjectType] INT NOT NULL,
    [ObjectId] INT NOT NULL,
    [color] NVARCHAR(MAX) NULL,
    [Date] DATETIME NOT NULL,
    CONSTRAINT [PK_tbl_NotificationEvents] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_NotificationEvents_AlertTypes] (
    [NotificationEventId] INT NOT NULL,
    [AlertType] INT NOT NULL,
    CONSTRAINT [PK_tbl_NotificationEvents_AlertTypes] PRIMARY KEY ([NotificationEventId], [AlertType])
)
GO

CREATE TABLE [dbo].[tbl_NotificationEvents_EventsTypes] (
    [NotificationEventId] INT NOT NULL,
    [EventType] INT NOT NULL,
    CONSTRAINT [PK_tbl_NotificationEvents_EventsTypes] PRIMARY KEY ([NotificationEventId], [EventType])
)
GO

CREATE TABLE [dbo].[tbl_Notifications] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [UserId] INT NOT NULL,
    [Type] INT NOT NULL,
    [ChartId] INT NOT NULL,
    [MenuId] INT NOT NULL,
    [AlertTitle] NVARCHAR(MAX) NULL,
    [Content] NVARCHAR(MAX) NULL,
    [Color] NVARCHAR(MAX) NULL,
    [DateTime] DATETIME NOT NULL,
    [Readed] BIT NOT NULL,
    [Data] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_Notifications] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_OlapCalculatedColumn] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [DatasourceId] INT NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    [Formula] NVARCHAR(MAX) NULL,
    [FormulaType] INT NOT NULL,
    [ColumnType] INT NOT NULL,
    [DataType] INT NOT NULL,
    CONSTRAINT [PK_tbl_OlapCalculatedColumn] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_OlapCalculatedTables] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [DatasourceId] INT NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    [Formula] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_OlapCalculatedTables] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_OnlineUsers] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [UserId] INT NOT NULL,
    [Type] INT NOT NULL,
    [Agent] NVARCHAR(MAX) NULL,
    [LastLogin] DATETIME NOT NULL,
    [LastActivity] DATETIME NOT NULL,
    [Session] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_OnlineUsers] PRIMARY KEY ([Id]),
    CONSTRAINT [FK_tbl_OnlineUsers_security_Users] FOREIGN KEY ([UserId]) REFERENCES [dbo].[security_Users] ([Id]) ON DELETE CASCADE
)
GO

CREATE TABLE [dbo].[tbl_Packages] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    [Scope] INT NOT NULL,
    [Parent] INT NULL,
    [Owner] INT NULL,
    [Trash] BIT NOT NULL,
    CONSTRAINT [PK_tbl_Packages] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_PublishDashboard] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [MenuId] INT NOT NULL,
    [UserId] INT NOT NULL,
    [Url] NVARCHAR(MAX) NULL,
    [Enable] BIT NOT NULL,
    [AlternateSystemUser] INT NULL,
    CONSTRAINT [PK_tbl_PublishDashboard] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_PublishForm] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [FormId] INT NOT NULL,
    [UserId] INT NOT NULL,
    [Url] NVARCHAR(MAX) NULL,
    [Enable] BIT NOT NULL,
    [AlternateSystemUser] INT NULL,
    CONSTRAINT [PK_tbl_PublishForm] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_ReportTemplates] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    [FileName] NVARCHAR(MAX) NULL,
    [Scope] INT NULL,
    [ObjectId] INT NULL,
    [Owner] INT NULL,
    [Data] VARBINARY(MAX) NULL,
    [DateTime] DATETIME NOT NULL,
    [UpdateDateTime] DATETIME NULL,
    CONSTRAINT [PK_tbl_ReportTemplates] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_Sessions] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [session] NVARCHAR(MAX) NULL,
    [UserId] INT NOT NULL,
    [Model] NVARCHAR(MAX) NULL,
    [Date] DATETIME NOT NULL,
    CONSTRAINT [PK_tbl_Sessions] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_Settings] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Brand] NVARCHAR(MAX) NULL,
    [Language] INT NULL,
    [DefaultRole] INT NULL,
    [Mail] NVARCHAR(MAX) NULL,
    [Log] NVARCHAR(MAX) NULL,
    [Logo] VARBINARY(MAX) NULL,
    [LogoInverse] VARBINARY(MAX) NULL,
    [JsonProps] NVARCHAR(MAX) NULL,
    [CustomChartVersion] INT NOT NULL,
    CONSTRAINT [PK_tbl_Settings] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_SyncUserVariables] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [DatasourceId] INT NOT NULL,
    [VariableName] NVARCHAR(MAX) NULL,
    [UsernameColumn] NVARCHAR(MAX) NULL,
    [VariableValueColumn] NVARCHAR(MAX) NULL,
    [LastSyncTime] DATETIME NULL,
    CONSTRAINT [PK_tbl_SyncUserVariables] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_Themes] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    [Detail] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_Themes] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_UserComments] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL,
    [ObjectId] BIGINT NOT NULL,
    [Scope] INT NOT NULL,
    [ReplayId] BIGINT NULL,
    [Owner] INT NOT NULL,
    [Message] NVARCHAR(MAX) NULL,
    [DateTime] DATETIME NOT NULL,
    [UpdateDateTime] DATETIME NULL,
    CONSTRAINT [PK_tbl_UserComments] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_Version] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [version] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_Version] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[tbl_Versions] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [Type] INT NOT NULL,
    [ObjectId] BIGINT NOT NULL,
    [ObjectSubId] INT NULL,
    [Action] INT NOT NULL,
    [user] INT NOT NULL,
    [date] DATETIME NOT NULL,
    [Content] NVARCHAR(MAX) NULL,
    CONSTRAINT [PK_tbl_Versions] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[wrk_WorkflowInitiators] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [ProcessId] BIGINT NOT NULL,
    [RoleId] INT NULL,
    [UserId] INT NULL,
    CONSTRAINT [PK_wrk_WorkflowInitiators] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[wrk_WorkflowInstances] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL,
    [FormId] INT NULL,
    [FormRowId] BIGINT NULL,
    [StateType] INT NULL,
    [WorkflowId] BIGINT NULL,
    [State] NVARCHAR(MAX) NULL,
    [StateName] NVARCHAR(MAX) NULL,
    [Owner] INT NULL,
    [CreateDate] DATETIME NULL,
    [EditDate] DATETIME NULL,
    CONSTRAINT [PK_wrk_WorkflowInstances] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[wrk_WorkflowInstancesHistory] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL,
    [InstanceId] BIGINT NOT NULL,
    [State] NVARCHAR(MAX) NULL,
    [StateName] NVARCHAR(MAX) NULL,
    [ToState] NVARCHAR(MAX) NULL,
    [ToStateName] NVARCHAR(MAX) NULL,
    [StateType] INT NULL,
    [UserId] INT NULL,
    [Date] DATETIME NULL,
    [Hamesh] NVARCHAR(MAX) NULL,
    [VersionId] INT NULL,
    CONSTRAINT [PK_wrk_WorkflowInstancesHistory] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[wrk_WorkflowAssignees] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL,
    [InstanceId] BIGINT NOT NULL,
    [State] NVARCHAR(MAX) NULL,
    [UserId] INT NOT NULL,
    [Seen] BIT NOT NULL,
    [SeenDate] DATETIME NULL,
    CONSTRAINT [PK_wrk_WorkflowAssignees] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[wrk_Workflows] (
    [Id] BIGINT IDENTITY(1,1) NOT NULL,
    [Name] NVARCHAR(MAX) NULL,
    [Model] NVARCHAR(MAX) NULL,
    [Form] INT NULL,
    [Datasource] INT NULL,
    [DatasourceUniversal] INT NULL,
    [Owner] INT NULL,
    [CreateDate] DATETIME NULL,
    [EditUser] INT NULL,
    [EditDate] DATETIME NULL,
    CONSTRAINT [PK_wrk_Workflows] PRIMARY KEY ([Id])
)
GO

CREATE TABLE [dbo].[security_UsersInRoles] (
    [UserId] INT NOT NULL,
    [RoleId] INT NOT NULL,
    CONSTRAINT [PK_security_UsersInRoles] PRIMARY KEY ([UserId], [RoleId])
)
GO

CREATE TABLE [dbo].[tbl_DataSource_Chart] (
    [DataSourceId] BIGINT NOT NULL,
    [ChartId] INT NOT NULL,
    CONSTRAINT [PK_tbl_DataSource_Chart] PRIMARY KEY ([DataSourceId], [ChartId])
)
GO

CREATE TABLE [dbo].[tbl_NotificationEvents_Users] (
    [NotificationEventId] INT NOT NULL,
    [UserId] INT NOT NULL,
    CONSTRAINT [PK_tbl_NotificationEvents_Users] PRIMARY KEY ([NotificationEventId], [UserId])
)
GO

CREATE TABLE [dbo].[tbl_NotificationEvents_Roles] (
    [NotificationEventId] INT NOT NULL,
    [RoleId] INT NOT NULL,
    CONSTRAINT [PK_tbl_NotificationEvents_Roles] PRIMARY KEY ([NotificationEventId], [RoleId])
)
GO

CREATE TABLE [dbo].[tbl_Authin_UserId] (
    [Id] INT IDENTITY(1,1) NOT NULL,
    [AuthinUserId] NVARCHAR(MAX) NULL,
    [UserId] BIGINT NOT NULL,
    CONSTRAINT [PK_tbl_Authin_UserId] PRIMARY KEY ([Id])
)
GO

-- The first administrator: user "admin", password "admin" (Password = Base64 SHA-256 of password + salt,
-- Sign = Integrity.CalcSign), member and administrator of the role "Admin".
INSERT INTO [dbo].[security_Users] ([Username], [Password], [PAsswordSalt], [FirstName], [LastName], [Type], [State], [AccessType], [ForceChangePass], [PasswordPolicy], [Sign])
VALUES (N'admin', N'zKsI5sJ97XORnuH3goF/ft9TNhmWmkjucR6GFgkiDyI=', N'hJjzSXoonW', N'admin', N'', 0, 0, 0, 0, 0, N'Im3zaM02XTQnUSDcwQG9wQ5sQ1Fjkr/LfGOdGfcYHzU=')
GO

INSERT INTO [dbo].[security_Roles] ([RoleName], [Detail], [ParentRole], [Type]) VALUES (N'Admin', N'{}', 0, 0)
GO

INSERT INTO [dbo].[security_UsersInRoles] ([UserId], [RoleId])
SELECT u.[Id], r.[Id] FROM [dbo].[security_Users] u, [dbo].[security_Roles] r WHERE u.[Username] = N'admin' AND r.[RoleName] = N'Admin'
GO

INSERT INTO [dbo].[security_RoleAdmins] ([UserId], [RoleId])
SELECT u.[Id], r.[Id] FROM [dbo].[security_Users] u, [dbo].[security_Roles] r WHERE u.[Username] = N'admin' AND r.[RoleName] = N'Admin'
GO

-- The role "Admin" holds every function (ids 1 to 49; ObjectType 5, see Permissions).
INSERT INTO [dbo].[security_PermissionsInRoles] ([RoleId], [ObjectType], [ObjectId], [Action])
SELECT r.[Id], 5, t.[d] * 10 + u.[d], 1
FROM (SELECT 0 AS [d] UNION ALL SELECT 1 UNION ALL SELECT 2 UNION ALL SELECT 3 UNION ALL SELECT 4) t,
     (SELECT 0 AS [d] UNION ALL SELECT 1 UNION ALL SELECT 2 UNION ALL SELECT 3 UNION ALL SELECT 4
      UNION ALL SELECT 5 UNION ALL SELECT 6 UNION ALL SELECT 7 UNION ALL SELECT 8 UNION ALL SELECT 9) u,
     [dbo].[security_Roles] r
WHERE r.[RoleName] = N'Admin' AND t.[d] * 10 + u.[d] BETWEEN 1 AND 49
GO
