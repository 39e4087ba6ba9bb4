using Autodesk.Revit.DB;
using DraraNex.ExampleHost;
using DraraNex.ModelExport;
using DraraNex.ModelExport.Core;
using DraraNex.ModelExport.Core.Sending;
using DraraNex.Stubs;
using DraraNex.Utils;
using Xunit;

namespace DraraNex.Tests;

/// <summary>
/// Extract 3D Model: the view is exported through RevitModelExport and sent through ModelSender
/// to the upload server stand-in, as the example host joins them; Extract 3D View with the saved
/// settings. One class, so the runs that change PluginConfig do not overlap.
/// </summary>
public class ModelSendJobTests : IDisposable
{
    private readonly string _uploads = Path.Combine(Path.GetTempPath(), "draranex-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string? _config = File.Exists(PluginConfig.ConfigFilePath) ? File.ReadAllText(PluginConfig.ConfigFilePath) : null;

    public void Dispose()
    {
        if (_config is null) File.Delete(PluginConfig.ConfigFilePath); else File.WriteAllText(PluginConfig.ConfigFilePath, _config);
        PluginConfig.Reload();
        if (Directory.Exists(_uploads)) Directory.Delete(_uploads, true);
        _signIn.Dispose();
    }

    private readonly SignInServer _signIn = new(TimeSpan.FromHours(1), ("ann@example.com", "ann-pass"));

    /// <summary>A user signed in at the sign-in stand-in, as the page signs its user in.</summary>
    internal static async Task<HostSignIn> SignedIn(SignInServer signIn)
    {
        var user = new HostSignIn(signIn.BaseUrl);
        Assert.True(await user.SignInAsync("ann@example.com", "ann-pass"));
        return user;
    }

    [Fact]
    public void Extract_3D_View_renders_a_copy_in_the_saved_style_without_the_environment_and_posts_masks_by_type()
    {
        var doc = StandInModel.Open();
        var view = (View3D)doc.ActiveView;
        var tree = doc.Elements.First(e => e.Name == "Tree");
        StandInModel.Box(doc, "Sign", BuiltInCategory.OST_GenericModel, null, 20, -0.2, 5, 20.3, 0, 5.3);
        PluginConfig.Save(PluginConfig.ExportDisplayStyle.Wireframe, true, false, PluginConfig.CurrentLogLevel, 0.1, PluginConfig.MaskColorMode.PerType);
        var pane = new HostPane();
        var notReady = new HostPane { IsLoaded = false };

        Assert.True(Commands.Extract3DView.Send(new Autodesk.Revit.UI.UIDocument(doc), view, pane));
        Assert.False(Commands.Extract3DView.Send(new Autodesk.Revit.UI.UIDocument(doc), view, notReady));

        var (action, card) = pane.Posts.Last();
        Assert.Equal(("extractionComplete", "view", "Wireframe"), (action, (string?)card["kind"], (string?)card["displayStyle"]));
        Assert.Equal(new long[] { tree.Id.Value }, card["hidden"]!.AsArray().Select(n => (long)n!));
        var masks = card["masks"]!.AsArray().Select(m => ((string)m!["typeName"]!, m["elementIds"]!.AsArray().Count)).ToList();
        Assert.Equal(new[] { ("Brick Wall", 3), ("Slab", 1), ("Flat Roof", 1), ("Single Door", 1) }, masks);
        Assert.Equal((DisplayStyle.Shading, false, 1), (view.DisplayStyle, view.IsHidden(tree), doc.Elements.Count(e => e is View)));
        Assert.Equal(("extractionError", ModelSender.PaneStillLoading), (notReady.Posts.Single().Action, (string?)notReady.Posts.Single().Data["error"]));

        // With the view's own settings, its style and visibility apply.
        PluginConfig.Save(PluginConfig.ExportDisplayStyle.Wireframe, true, true, PluginConfig.CurrentLogLevel);
        Commands.Extract3DView.Send(new Autodesk.Revit.UI.UIDocument(doc), view, pane);
        Assert.Equal(("Shading", 0), ((string?)pane.Posts.Last().Data["displayStyle"], pane.Posts.Last().Data["hidden"]!.AsArray().Count));
    }

    [Fact]
    public async Task Send_uploads_the_exported_glb_and_confirms_it()
    {
        using var server = new UploadServer(_uploads, _signIn.IsValid);
        Program.PointApiAtThisMachine(server.BaseUrl);
        var pane = new HostPane();

        await Send.Sender(pane, await SignedIn(_signIn)).Start(Send.Request((View3D)StandInModel.Open().ActiveView));

        var id = Assert.Single(server.Confirmed);
        var stored = File.ReadAllBytes(server.StoredPath(id));
        Assert.Equal("glTF", System.Text.Encoding.ASCII.GetString(stored, 0, 4));
        Assert.True(UploadServer.MeshCount(stored) > 0);
        Assert.Equal("extractionComplete", pane.Posts[^1].Action);
    }

    [Fact]
    public async Task An_expired_token_is_refreshed_once_and_the_send_goes_on()
    {
        using var server = new UploadServer(_uploads, _signIn.IsValid);
        Program.PointApiAtThisMachine(server.BaseUrl);
        var user = await SignedIn(_signIn);
        _signIn.Expire(user.Read()!);

        await Send.Sender(new HostPane(), user).Start(Send.Request((View3D)StandInModel.Open().ActiveView));

        Assert.Single(server.Confirmed);
        Assert.Equal(4, server.Requests.Count); // begin refused, begin, PUT, confirm
    }

    [Fact]
    public async Task Without_a_signed_in_user_or_a_3D_view_nothing_is_sent_and_the_pane_hears_why()
    {
        using var server = new UploadServer(_uploads, _signIn.IsValid);
        Program.PointApiAtThisMachine(server.BaseUrl);
        var unsigned = new HostPane();
        var flat = new HostPane();

        var refused = new HostSignIn(_signIn.BaseUrl);
        Assert.False(await refused.SignInAsync("ann@example.com", "wrong"));

        await Send.Sender(unsigned, refused).Start(Send.Request((View3D)StandInModel.Open().ActiveView));
        await Send.Sender(flat, await SignedIn(_signIn)).Start(Send.Request(null));

        Assert.Contains("sign in", unsigned.Posts.Single().Data["error"]!.ToString());
        Assert.Contains("3D view", flat.Posts.Single().Data["error"]!.ToString());
        Assert.Empty(server.Requests);
    }

    [Fact]
    public void Only_a_loopback_ApiBaseUrl_setting_moves_the_upload_away_from_production()
    {
        Program.PointApiAtThisMachine("https://elsewhere.example.org");
        var production = PluginConfig.ApiBaseUrl;
        Program.PointApiAtThisMachine("http://localhost:5055/");

        Assert.Equal("https://functions.cloud.example", production);
        Assert.Equal("http://localhost:5055", PluginConfig.ApiBaseUrl);
    }

    [Fact]
    public void Export_keeps_the_building_footprint_and_drops_what_lies_outside_or_is_entourage()
    {
        var doc = StandInModel.Open();
        StandInModel.Box(doc, "Cabinet", BuiltInCategory.OST_GenericModel, null, 5, 5, 0, 7, 7, 3);
        StandInModel.Box(doc, "Shed far away", BuiltInCategory.OST_GenericModel, null, 200, 200, 0, 210, 210, 8);
        var view = (View3D)doc.ActiveView;

        var scoped = RevitModelExport.Export(view, PluginConfig.DefaultModelLevelOfDetail, new ScopeOptions());
        var unscoped = RevitModelExport.Export(view, PluginConfig.DefaultModelLevelOfDetail, new ScopeOptions { BuildingOnly = false });
        var everything = RevitModelExport.Export(view, PluginConfig.DefaultModelLevelOfDetail, new ScopeOptions { ExcludeEntourage = false, BuildingOnly = false });

        Assert.Equal(7 * 12, scoped.Glb!.Stats.TriangleCount);      // building and the cabinet inside it
        Assert.Equal(8 * 12, unscoped.Glb!.Stats.TriangleCount);    // and the shed; the tree is entourage
        Assert.Equal(9 * 12, everything.Glb!.Stats.TriangleCount);
    }

    [Fact]
    public void An_empty_view_gives_no_glb()
    {
        var doc = new Document("Empty");
        var view = doc.Add(new View3D());

        var outcome = RevitModelExport.Export(view, PluginConfig.DefaultModelLevelOfDetail, new ScopeOptions());

        Assert.Null(outcome.Glb);
        Assert.Equal(0, outcome.PolymeshCount);
    }
}
