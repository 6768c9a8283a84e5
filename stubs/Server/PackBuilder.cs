// Stand-in for the content publisher's server: builds one content pack, the zip the app unpacks in
// ContentManager.HandleRetrievedData: sync.json (a JSON array of SQL statements), issuesToUpdate.json
// (ids of the folders an update pack replaces), remimages.json (image files to delete),
// newimages.json (image files in the pack) and the images/ folder (images and PDF articles' files).
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace StandIn.Server;

public sealed class PackBuilder
{
    /// <summary>
    /// Columns that MigrationManager adds, with the DataBaseVersion from which the app's database
    /// has them. They are left out of the SQL for an app that reports an older version.
    /// </summary>
    static readonly Dictionary<string, int> ColumnSinceVersion = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Widget.DataQuery"] = 3,
        ["Folder.Group"] = 6,
        ["Structure.Group"] = 7,
        ["Folder.ContentPublishingType"] = 8,
        ["Folder.Deleted"] = 10,
        ["FormQuestion.Options"] = 6,
    };

    readonly string _baseUrl;
    readonly int _dbVersion;
    readonly List<string> _sql = new();
    readonly SortedDictionary<string, byte[]> _images = new(StringComparer.Ordinal);

    public PackBuilder(string baseUrl, int dbVersion, int contentType, string payload)
    {
        _baseUrl = baseUrl;
        _dbVersion = dbVersion;
        ContentType = contentType;
        Payload = payload ?? "";
    }

    /// <summary>The ContentPublishingType number the app sent.</summary>
    public int ContentType { get; }
    /// <summary>The "p" form field: the JSON payload the app sent.</summary>
    public string Payload { get; }
    public List<string> IssuesToUpdate { get; } = new();
    public List<string> ImagesToRemove { get; } = new();
    public IReadOnlyList<string> Statements => _sql;

    /// <summary>
    /// The settings, the root folder with its home page layout, and the given issues as folders not
    /// yet downloaded (with their covers and home page widgets).
    /// </summary>
    public void AddRootContent(ContentSet content, IEnumerable<IssueContent> issues)
    {
        var root = content.Root;

        var settings = new Dictionary<string, string>(root.Settings)
        {
            ["CDNUrl"] = _baseUrl,
            ["RootNodeId"] = root.Id
        };
        // A setting may name the server's own address as {BASE_URL} (the platforms' web pages).
        foreach (var key in settings.Keys.ToList())
            settings[key] = settings[key].Replace("{BASE_URL}", _baseUrl);
        foreach (var (key, value) in settings)
        {
            _sql.Add("DELETE FROM Settings WHERE [Key] = " + Literal(key));
            Insert("Settings", ("Key", key), ("Value", value));
        }

        Structure(root.Id, null, "Folder", root.PublishedDate);
        Upsert("Folder",
            ("Id", root.Id), ("Name", root.Name), ("Summary", root.Summary), ("ImageId", null),
            ("WidgetLayoutId", root.WidgetLayoutId), ("ChildNodeIds", Json(content.Issues.Select(i => i.Id))),
            ("IsMasterFolder", false), ("IsDownloaded", true),
            ("PublishedDate", root.PublishedDate), ("UpdatedDate", root.UpdatedDate),
            ("ContentPublishingType", null), ("Group", null), ("Deleted", false));

        var container = root.ContainerWidget;
        Upsert("Widget", ("Id", container.Id), ("Name", container.Name),
            ("StyleProperties", container.StyleProperties?.GetRawText()), ("ClassName", container.ClassName),
            ("DataQuery", container.DataQuery));
        Upsert("WidgetLayout", ("Id", root.WidgetLayoutId), ("ParentId", null),
            ("WidgetId", container.Id), ("ContentNodeIds", null));

        AddForms(content.Forms);

        foreach (var issue in issues)
        {
            Structure(issue.Id, root.Id, "Folder", issue.PublishedDate);
            IssueFolder(issue, isDownloaded: false);
            AddImage(issue.Cover, issue.Id);

            var widget = root.IssueWidget;
            var widgetId = widget.Id + "-" + issue.Id;
            Upsert("Widget", ("Id", widgetId), ("Name", issue.Name),
                ("StyleProperties", widget.StyleProperties?.GetRawText()), ("ClassName", widget.ClassName),
                ("DataQuery", widget.DataQuery?.Replace("{ISSUE_ID}", issue.Id.Replace("'", "''"))));
            Upsert("WidgetLayout", ("Id", root.WidgetLayoutId + "-" + issue.Id), ("ParentId", root.WidgetLayoutId),
                ("WidgetId", widgetId), ("ContentNodeIds", Json([issue.Id])));
        }
    }

    /// <summary>
    /// One issue's content: its folder marked downloaded, the structure rows of all its articles,
    /// and the articles (with images and references) updated after <paramref name="changedSince"/>
    /// (all of them when null).
    /// </summary>
    public void AddIssueContent(ContentSet content, IssueContent issue, string? changedSince)
    {
        IssueFolder(issue, isDownloaded: true);
        AddImage(issue.Cover, issue.Id);

        foreach (var article in issue.Articles)
        {
            Structure(article.Id, issue.Id, article.PdfFile != null ? "ArticlePdf" : "ArticleHtml", article.PublishedDate, article.ShareLink);

            if (changedSince != null && string.CompareOrdinal(article.UpdatedDate, changedSince) <= 0)
                continue;

            if (article.PdfFile != null)
            {
                Upsert("ArticlePdf", ("Id", article.Id), ("Name", article.Name), ("Summary", article.Summary),
                    ("PdfFileLocation", article.PdfFile), ("PublishedDate", article.PublishedDate));
                _images[article.PdfFile] = article.Pdf;
                continue;
            }

            Upsert("ArticleHtml",
                ("Id", article.Id), ("Name", article.Name), ("Summary", article.Summary),
                ("Content", WithSearchTermMarker(article.Html)), ("PlainTextContent", PlainText(article.Html)),
                ("ImageId", article.Images.FirstOrDefault()?.Id), ("WebLink", null),
                ("PublishedDate", article.PublishedDate), ("UpdatedDate", article.UpdatedDate));

            foreach (var image in article.Images)
                AddImage(image, article.Id);

            if (article.Mcq is { } mcq)
                Upsert("MCQTest", ("Id", mcq.Id), ("ArticleId", article.Id), ("UserId", null),
                    ("Questions", JsonSerializer.Serialize(mcq.Questions.Select(q => new Dictionary<string, object>
                        { ["Id"] = q.Id, ["MCQId"] = mcq.Id, ["QuestionText"] = q.Text, ["Answer"] = q.Answer }))),
                    ("DateAvailable", article.PublishedDate), ("ScoreNeeded", mcq.ScoreNeeded),
                    ("IsPassed", false), ("CountTaken", 0));

            _sql.Add("DELETE FROM ContentReference WHERE ArticleId = " + Literal(article.Id));
            foreach (var reference in article.References)
                Upsert("ContentReference",
                    ("Id", article.Id + "-ref-" + reference.Number), ("ArticleId", article.Id),
                    ("ReferenceId", "[" + reference.Number + "]"), ("Text", reference.Text));
        }
    }

    /// <summary>
    /// The Form rows (Questions as the JSON list [{"Id":"1"},...] the app reads) and the
    /// FormQuestion rows.
    /// </summary>
    void AddForms(FormsContent forms)
    {
        foreach (var form in forms.Forms)
            Upsert("Form", ("Id", form.Id), ("FormType", form.FormType), ("Name", form.Name),
                ("Questions", JsonSerializer.Serialize(form.Questions.Select(id => new Dictionary<string, string> { ["Id"] = id }))));
        foreach (var question in forms.Questions)
            Upsert("FormQuestion", ("Id", question.Id), ("InputType", question.InputType),
                ("QuestionText", question.QuestionText), ("Options", question.Options?.GetRawText()));
    }

    public byte[] BuildZip()
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            AddEntry(zip, "sync.json", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(_sql)));
            AddEntry(zip, "issuesToUpdate.json", Encoding.UTF8.GetBytes(Json(IssuesToUpdate)));
            AddEntry(zip, "remimages.json", Encoding.UTF8.GetBytes(Json(ImagesToRemove)));
            AddEntry(zip, "newimages.json", Encoding.UTF8.GetBytes(Json(_images.Keys)));
            foreach (var (file, bytes) in _images)
                AddEntry(zip, "images/" + file, bytes);
        }
        return ms.ToArray();
    }

    void IssueFolder(IssueContent issue, bool isDownloaded)
    {
        Upsert("Folder",
            ("Id", issue.Id), ("Name", issue.Name), ("Summary", issue.Summary), ("ImageId", issue.Cover.Id),
            ("WidgetLayoutId", issue.WidgetLayout?.Id), ("ChildNodeIds", Json(issue.Articles.Select(a => a.Id))),
            ("IsMasterFolder", true), ("IsDownloaded", isDownloaded),
            ("PublishedDate", issue.PublishedDate), ("UpdatedDate", issue.EffectiveUpdatedDate),
            ("ContentPublishingType", "IssueBased"), ("Group", null), ("Deleted", false));
        if (issue.WidgetLayout != null)
            IssueLayout(issue, issue.WidgetLayout);
    }

    /// <summary>An issue's home page: the layout row naming its container, then one row a widget.</summary>
    void IssueLayout(IssueContent issue, LayoutContent layout)
    {
        // In a DataQuery the id sits inside an SQL string literal.
        string InQuery(string? sql) => sql?.Replace("{ISSUE_ID}", issue.Id.Replace("'", "''"))!;
        string InSettings(string? json) => json?.Replace("{ISSUE_ID}", issue.Id)!;

        var container = layout.ContainerWidget;
        Upsert("Widget", ("Id", container.Id), ("Name", container.Name),
            ("StyleProperties", container.StyleProperties?.GetRawText()), ("ClassName", container.ClassName),
            ("DataQuery", container.DataQuery));
        Upsert("WidgetLayout", ("Id", layout.Id), ("ParentId", null), ("WidgetId", container.Id), ("ContentNodeIds", null));

        foreach (var widget in layout.Widgets)
        {
            Upsert("Widget", ("Id", widget.Id), ("Name", widget.Name),
                ("StyleProperties", InSettings(widget.StyleProperties?.GetRawText())), ("ClassName", widget.ClassName),
                ("DataQuery", InQuery(widget.DataQuery)));
            Upsert("WidgetLayout", ("Id", layout.Id + "-" + widget.Id), ("ParentId", layout.Id),
                ("WidgetId", widget.Id), ("ContentNodeIds", Json([issue.Id])));
        }
    }

    void AddImage(ImageContent image, string parentId)
    {
        if (string.IsNullOrWhiteSpace(image.Id))
            return;
        Upsert("Image", ("Id", image.Id), ("ParentId", parentId), ("Location", image.File), ("Caption", image.Caption));
        _images[image.File] = PlaceholderPng.Bytes;
    }

    /// <summary>Structure rows have no single-column key (a node may sit under several parents), so
    /// the row for this parent is deleted before it is written again.</summary>
    void Structure(string nodeId, string? parentId, string tableName, string publishedDate, string? shareLink = null)
    {
        _sql.Add("DELETE FROM Structure WHERE Id = " + Literal(nodeId) +
                 " AND ParentId " + (parentId == null ? "IS NULL" : "= " + Literal(parentId)));
        Insert("Structure", ("Id", nodeId), ("ParentId", parentId), ("NodeId", nodeId),
            ("TableName", tableName), ("NodePublishedDate", publishedDate), ("ShareLink", shareLink), ("Group", null));
    }

    void Upsert(string table, params (string column, object? value)[] values) => Write("INSERT OR REPLACE INTO", table, values);

    void Insert(string table, params (string column, object? value)[] values) => Write("INSERT INTO", table, values);

    void Write(string verb, string table, (string column, object? value)[] values)
    {
        var kept = values.Where(v => HasColumn(table, v.column)).ToList();
        _sql.Add($"{verb} {table} (" + string.Join(", ", kept.Select(v => "[" + v.column + "]")) +
                 ") VALUES (" + string.Join(", ", kept.Select(v => Literal(v.value))) + ")");
    }

    bool HasColumn(string table, string column)
    {
        // Version 0 means the app did not say; it is given the newest columns.
        if (_dbVersion <= 0)
            return true;
        return !ColumnSinceVersion.TryGetValue(table + "." + column, out var since) || _dbVersion >= since;
    }

    /// <summary>An SQL literal: NULL, 1/0 for booleans, numbers as they are, text quoted with each
    /// single quote doubled.</summary>
    static string Literal(object? value) => value switch
    {
        null => "NULL",
        bool b => b ? "1" : "0",
        int or long or double or decimal => Convert.ToString(value, CultureInfo.InvariantCulture)!,
        _ => "'" + value.ToString()!.Replace("'", "''") + "'"
    };

    static string Json(IEnumerable<string> values) => JsonSerializer.Serialize(values.ToList());

    /// <summary>
    /// The publisher's article template marks a search term: the app (ArticleHtml.LoadSelf) puts the
    /// term in place of SEARCH_TERM_PLACEHOLDER, and this script wraps each match in the body in a
    /// &lt;mark&gt; element.
    /// </summary>
    const string SearchTermMarker =
        "<script>var q = 'SEARCH_TERM_PLACEHOLDER'.toLowerCase();" +
        "addEventListener('DOMContentLoaded', () => {" +
        " var w = document.createTreeWalker(document.body, NodeFilter.SHOW_TEXT), all = [], t;" +
        " while ((t = w.nextNode())) all.push(t);" +
        " all.forEach(t => {" +
        "  var s = t.nodeValue, i = s.toLowerCase().indexOf(q), at = 0, f = document.createDocumentFragment();" +
        "  if (i < 0) { return; }" +
        "  for (; i >= 0; i = s.toLowerCase().indexOf(q, at)) {" +
        "   f.append(s.substring(at, i));" +
        "   var m = document.createElement('mark'); m.textContent = s.substr(i, q.length); f.append(m);" +
        "   at = i + q.length;" +
        "  }" +
        "  f.append(s.substring(at));" +
        "  t.replaceWith(f);" +
        " });" +
        "});</script>";

    static string WithSearchTermMarker(string html)
    {
        int head = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        return head < 0 ? html : html.Insert(head, SearchTermMarker);
    }

    static string PlainText(string html)
    {
        var noTags = Regex.Replace(html, "<(script|style|title)[^>]*>.*?</\\1>|<!--.*?-->|<[^>]+>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        return Regex.Replace(WebUtility.HtmlDecode(noTags), "\\s+", " ").Trim();
    }

    static void AddEntry(ZipArchive zip, string name, byte[] bytes)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        stream.Write(bytes);
    }
}
