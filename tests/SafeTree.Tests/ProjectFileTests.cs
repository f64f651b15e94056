/*
 * Tests project import and storage. FMEA rows are parsed from semicolon-separated text into items
 * keyed by Id, then assigned to a model's FmeaItems, and the end points bound to them are checked
 * for name and fit. A whole project is passed through MessagePack, and each node, link, FMEA
 * binding and the mission time are compared by key against the opened copy. The settings test
 * writes a persistent value and restores it in a finally block.
 */
using System.Globalization;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using MessagePack;
using SafeTree.Infrastructure;
using SafeTree.Models;
using static SafeTree.Models.EndPointNode;
using static SafeTree.Models.NodeBase;

namespace SafeTree.Tests;

public class ProjectFileTests
{
    /// <summary>
    /// Reads an FMEA export the way MainWindow2.miImportFmea_Click does.
    /// </summary>
    private static Dictionary<int, FmeaItemModel> ReadFmea(string csv, CultureInfo culture = null)
    {
        // Parses a header row and then data rows into items keyed by Id; Dictionary.Add throws if
        // two rows share an Id.
        var items = new Dictionary<int, FmeaItemModel>();
        // Without a culture the invariant one is used. The delimiter is a semicolon, so a comma
        // inside a number stays within its field.
        var config = new CsvConfiguration(culture ?? CultureInfo.InvariantCulture) { Delimiter = ";" };
        using var reader = new StringReader(csv);
        using var index = new CsvReader(reader, config, false);
        // Both numeric columns go through this converter, which the first test shows accepting
        // both 0,5 and 0.25.
        var fconverter = new FlexibleDoubleConverter();
        // The first Read loads the header row and ReadHeader records it, so GetField can find
        // columns by name inside the loop.
        index.Read();
        index.ReadHeader();
        while (index.Read())
        {
            // ItemFit fills BaseFit, and the item's Fit is derived from it. For example, ModeRatio
            // 0.5 and BaseFit 6 give Fit 3 in the round-trip test.
            var item = new FmeaItemModel
            {
                Id = index.GetField<int>("Id"),
                Name = index.GetField<string>("Name"),
                ModeRatio = index.GetField<double>("ModeRatio", fconverter),
                BaseFit = index.GetField<double>("ItemFit", fconverter),
            };
            items.Add(item.Id, item);
        }
        return items;
    }

    [Fact]
    public void FmeaImportReadsEitherDecimalMarkAndUpdatesItsEndPoints()
    {
        var data = Project.New(out var root);
        var sink = (EndPointNode)root.Children[0];
        var other = data.AddChildNode(root);
        data.FmeaItems = ReadFmea("Id;Name;ModeRatio;ItemFit\n1;Pump;0,5;40\n2;Valve;1;3\n");
        data.SetEndPointType(sink, EndPointTypeEnum.FmeaSink);
        data.SetEndPointFmeaItemId(sink, 1);
        data.SetEndPointFit(other, 1);
        // The sink takes 0.5 × 40 = 20 from item 1 and the other end point adds 1, so the Or root
        // sums to 21.
        Assert.Equal(21, root.Fit, 9);

        // Assigning a new item set updates the bound sink to 0.25 × 40 = 10, so the root drops to
        // 10 + 1 = 11. Item 2 is gone, which leaves a single name pair.
        data.FmeaItems = ReadFmea("Id;Name;ModeRatio;ItemFit\n1;Pump Mk2;0.25;40.0\n");

        Assert.Equal("Pump Mk2", sink.Description);
        Assert.Equal(10, sink.Fit, 9);
        Assert.Equal(11, root.Fit, 9);
        Assert.Equal(new[] { ("Pump Mk2", 1) }, data.SortedFmeaNameIdPair);

        // A reader whose culture writes decimals with a comma reads both marks too.
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        comma.NumberFormat.NumberGroupSeparator = ".";
        // With comma as the decimal mark and dot as the group mark, 40.5 must still be read as a
        // decimal and not as the grouped integer 405.
        var item = ReadFmea("Id;Name;ModeRatio;ItemFit\n1;Pump;0,5;40.5\n", comma)[1];
        Assert.Equal((0.5, 40.5), (item.ModeRatio, item.BaseFit));
    }

    [Fact]
    public void FmeaImportLeavesAnEndPointThatIsNoLongerASink()
    {
        var data = Project.New(out var root);
        var end = (EndPointNode)root.Children[0];
        const string csv = "Id;Name;ModeRatio;ItemFit\n1;Gear pump;0,4;50\n2;Relief valve;1.0;8\n";
        data.FmeaItems = ReadFmea(csv);
        data.SetEndPointType(end, EndPointTypeEnum.FmeaSink);
        data.SetEndPointFmeaItemId(end, 2);
        // Switching back to Normal keeps FmeaSourceId 2, yet the re-import below must not rewrite
        // this end point's description or fit.
        data.SetEndPointType(end, EndPointTypeEnum.Normal);
        data.SetEndPointFit(end, 5);
        data.SetNodeDescription(end, "Hand valve");

        data.FmeaItems = ReadFmea(csv);

        Assert.Equal(2, end.FmeaSourceId);
        Assert.Equal("Hand valve", end.Description);
        Assert.Equal(5, end.Fit, 9);
        Assert.Equal(5, root.Fit, 9);
    }

    [Fact]
    public void ASavedProjectOpensWithEverythingItHeld()
    {
        var data = Project.New(out var main);
        var linked = (EndPointNode)main.Children[0];
        var sub = data.AddNewTree();
        data.SetEndPointFit((EndPointNode)sub.Children[0], 3);
        data.SetEndPointType(linked, EndPointTypeEnum.LinkedTree);
        data.SetEndPointLink(linked, sub.Key);
        // The returned node is the one that later calls and key lookups use, so the cast result is
        // kept rather than the added child.
        var diagnosed = (DiagnosedNode)data.SetNodeType(data.AddChildNode(main), NodeTypeEnum.Diagnosed);
        data.SetDiagnosticCoverage(diagnosed, 0.8);
        data.SetNodeDisabled(diagnosed, true);
        var fmea = data.AddChildNode(main);
        data.FmeaItems = new() { [4] = new FmeaItemModel { Id = 4, Name = "Valve", ModeRatio = 0.5, BaseFit = 6 } };
        data.SetEndPointType(fmea, EndPointTypeEnum.FmeaSink);
        data.SetEndPointFmeaItemId(fmea, 4);
        // A fixed key on the main tree lets the opened model be looked up by a known name.
        data.SetNodeKey(main, "Main");
        data.SetMissionTime(2000);

        // Serializing and then deserializing stands for save and open. The Same checks below
        // require links, parents and the current tree to resolve to the opened nodes themselves.
        var opened = MessagePackSerializer.Deserialize<AppDataModel>(MessagePackSerializer.Serialize(data));

        Assert.Equal(data.Nodes.Keys.Order(), opened.Nodes.Keys.Order());
        var openedMain = opened.Nodes["Main"];
        Assert.Same(openedMain, opened.CurrentTree);
        var top = Assert.Single(opened.TreeLinks);
        Assert.Same(openedMain, top.Node);
        Assert.Same(opened.Nodes[sub.Key], Assert.Single(top.Children).Node);
        var openedLinked = (EndPointNode)opened.Nodes[linked.Key];
        Assert.Same(opened.Nodes[sub.Key], openedLinked.Link);
        Assert.Same(openedMain, openedLinked.Parent);
        var openedDiagnosed = (DiagnosedNode)opened.Nodes[diagnosed.Key];
        Assert.Equal(0.8, openedDiagnosed.DiagnosticCoverage);
        Assert.True(openedDiagnosed.Disabled);
        var openedFmea = (EndPointNode)opened.Nodes[fmea.Key];
        Assert.Equal(EndPointTypeEnum.FmeaSink, openedFmea.EndType);
        Assert.Equal(4, openedFmea.FmeaSourceId);
        // 0.5 × 6 = 3, so the item's Fit comes back from its stored ratio and base.
        Assert.Equal(3, opened.FmeaItems[4].Fit);
        Assert.Equal(2000, opened.TreeContext.MissionTime);
        // The main tree's computed fit must match the saved model's to nine decimal places.
        Assert.Equal(main.Fit, openedMain.Fit, 9);
    }

    [Fact]
    public void BytesThatAreNotAProjectThrow()
    {
        // Any exception type passes; arbitrary text must only not be accepted as a project.
        Assert.ThrowsAny<Exception>(() => MessagePackSerializer.Deserialize<AppDataModel>(Encoding.ASCII.GetBytes("not a project")));
    }

    [Fact]
    public void OnlyASavedSettingIsWhatANewModelReads()
    {
        // A new SettingsModel reads the stored settings, so this captures the value that the
        // finally block writes back.
        var saved = new SettingsModel().UseHwAcceleration;
        try
        {
            var edit = new SettingsModel { UseHwAcceleration = !saved };
            // Changing a property on one instance does not change what a new instance reads until
            // Save is called.
            Assert.Equal(saved, new SettingsModel().UseHwAcceleration);

            edit.Save();

            Assert.Equal(!saved, new SettingsModel().UseHwAcceleration);
        }
        finally
        {
            new SettingsModel { UseHwAcceleration = saved }.Save();
        }
    }
}
