-- The app's database as a new install creates it, before MigrationManager runs.
-- Every statement ends with a semicolon at the end of a line, and no other semicolon appears,
-- so a reader can split the text on semicolons.
--
-- A new install starts at DataBaseVersion 2 (inserted at the end). MigrationManager then runs its
-- steps 2 to 9 in one call and leaves the database at version 10. Those steps add the columns
-- below that are left out here: Widget.DataQuery (2), User.PermissionList and User.UserToken (4),
-- FormQuestion.Options, User.CPDYear and Folder.[Group] (5), User.ActiveCPDYear,
-- User.VALMEMEXUserId, Structure.[Group], UserContent.Deleted and UserContent.CpdGuid (6),
-- Folder.ContentPublishingType (7), Folder.Deleted and the ErrorLog table (9).
-- Ids are text: the code compares them with GUID strings.

CREATE TABLE Settings (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    [Key] TEXT,
    Value TEXT
);

-- A Structure row's Id is its NodeId. A node may sit under more than one parent.
CREATE TABLE Structure (
    Id TEXT,
    ParentId TEXT,
    NodeId TEXT,
    TableName TEXT,
    NodePublishedDate TEXT,
    ShareLink TEXT,
    UNIQUE (Id, ParentId)
);

CREATE TABLE Folder (
    Id TEXT PRIMARY KEY,
    Name TEXT,
    Summary TEXT,
    ImageId TEXT,
    WidgetLayoutId TEXT,
    ChildNodeIds TEXT,
    IsMasterFolder INTEGER DEFAULT 0,
    IsDownloaded INTEGER DEFAULT 0,
    PublishedDate TEXT,
    UpdatedDate TEXT
);

CREATE TABLE ArticleHtml (
    Id TEXT PRIMARY KEY,
    Name TEXT,
    Summary TEXT,
    Content TEXT,
    PlainTextContent TEXT,
    ImageId TEXT,
    WebLink TEXT,
    PublishedDate TEXT,
    UpdatedDate TEXT
);

CREATE TABLE ArticlePdf (
    Id TEXT PRIMARY KEY,
    Name TEXT,
    Summary TEXT,
    PdfFileLocation TEXT,
    PublishedDate TEXT
);

CREATE TABLE Image (
    Id TEXT PRIMARY KEY,
    ParentId TEXT,
    Location TEXT,
    Caption TEXT
);

CREATE TABLE ContentReference (
    Id TEXT PRIMARY KEY,
    ArticleId TEXT,
    ReferenceId TEXT,
    Text TEXT
);

CREATE TABLE ContentReferences (
    Id TEXT PRIMARY KEY,
    ParentId TEXT,
    ReferenceId TEXT,
    Text TEXT
);

-- Citation links tapped in a reference popup (Repository.SaveTappedLinkCitationsInTappedLinkTable).
CREATE TABLE TappedLink (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Link TEXT,
    TappedDate TEXT
);

CREATE TABLE Widget (
    Id TEXT PRIMARY KEY,
    Name TEXT,
    StyleProperties TEXT,
    ClassName TEXT
);

CREATE TABLE WidgetLayout (
    Id TEXT PRIMARY KEY,
    ParentId TEXT,
    WidgetId TEXT,
    ContentNodeIds TEXT
);

CREATE TABLE User (
    Id TEXT PRIMARY KEY,
    Name TEXT,
    UserEmail TEXT,
    LoginType TEXT,
    IsCurrentUser INTEGER DEFAULT 0,
    IsAuthorized INTEGER DEFAULT 0,
    DidAuthenticate INTEGER DEFAULT 0,
    LastAuth TEXT,
    ValmemexMembershipId TEXT,
    GphcNumber TEXT,
    PracticeArea TEXT,
    RegisteredDateTime DATETIME,
    Location TEXT
);

CREATE TABLE Account (
    Id TEXT PRIMARY KEY,
    Type TEXT,
    Status TEXT,
    Features TEXT,
    Permissions TEXT
);

CREATE TABLE UserContent (
    Id TEXT PRIMARY KEY,
    ArticleId TEXT,
    UserId TEXT,
    ContentType TEXT,
    Content TEXT,
    Name TEXT,
    UpdateDate TEXT,
    SyncedOnServer TEXT DEFAULT 'false'
);

CREATE TABLE Form (
    Id TEXT PRIMARY KEY,
    FormType TEXT,
    Questions TEXT,
    Name TEXT
);

CREATE TABLE FormQuestion (
    Id TEXT PRIMARY KEY,
    InputType TEXT,
    QuestionText TEXT
);

CREATE TABLE MCQTest (
    Id TEXT PRIMARY KEY,
    ArticleId TEXT,
    UserId TEXT,
    Questions TEXT,
    DateAvailable TEXT,
    ScoreNeeded INTEGER DEFAULT 0,
    IsPassed INTEGER DEFAULT 0,
    CountTaken INTEGER DEFAULT 0
);

INSERT INTO Settings ([Key], [Value]) VALUES ('DataBaseVersion', '2');

-- The content server that ContentManager asks until a content pack names its own.
INSERT INTO Settings ([Key], [Value]) VALUES ('CDNUrl', 'http://127.0.0.1:5080');
