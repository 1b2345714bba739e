/*
 * Tests the directory and utility helpers with xUnit. The helpers covered are SBIP-to-FullName
 * translation, the FileProvider object store, the owner-to-collection property convention, column
 * typing, format and version parsing, login wildcards, key generation, quoting and encoding,
 * settings, and Broker lookup and notification. Most tests call a static helper and compare its
 * output, and private methods are reached through reflection. The Broker tests build a Broker over
 * the nested Provider subclass, which reports itself connected and whose Connect does nothing. The
 * settings test checks that overrides made through TestSettings.Point last only until the using
 * block ends.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using GARRETRA.EC.Directory;
using GARRETRA.EC.Directory.Metadata;
using GARRETRA.EC.Directory.Model;
using GARRETRA.EC.Format;
using GARRETRA.EC.Utilities;
using GARRETRA.EC.Utilities.Misc;
using Xunit;

namespace Tests
{
    public class UtilitiesTests
    {
        [Theory]
        [InlineData("/A/B/Sales(Table)", "OMDataset:/OMFolders/A/OMFolders/B/OMDatasets/Sales")]
        [InlineData("/A/B(Folder)", "OMFolder:/OMFolders/A/OMFolders/B")]
        [InlineData("/A/Sales(Library)", "Library:/OMFolders/A/Libraries/Sales")]
        [InlineData("/A/Map(InformationMap.Relational)", "InformationMap:/OMFolders/A/InformationMaps/Map")]
        [InlineData("/A/Job(StoredProcess)", "StoredProcess:/OMFolders/A/StoredProcesses/Job")]
        [InlineData("/A/Sales(Cube)", "OMCube:/OMFolders/A/OMCubes/Sales")]
        [InlineData("SBIP://METASERVER/A/Plan.egp", "EGProject:/OMFolders/A/EGProjects/Plan.egp")]
        [InlineData("/A/Q1.spk2", "BIReport:/OMFolders/A/BIReports/Q1.spk2")]
        [InlineData("/A/notes.txt", "OMFile:/OMFolders/A/OMFiles/notes.txt")]
        public void FullNameFromSBIPNamesTheClassAndCollectionsGetObjectWalks(string sbip, string fullName)
        {
            Assert.Equal(fullName, Broker.FullNameFromSBIP(sbip));
        }

        [Fact]
        public void FileProviderStoresAnObjectOnceUnderOneId()
        {
            var provider = new FileProvider();
            // This first put carries no ID, so the provider assigns one, and the object is found
            // afterwards by its Name value a.
            provider.PutObject("Server", "<?xml version=\"1.0\"?><Server><Name>a</Name><Port>1</Port></Server>");
            XElement stored = XElement.Parse(provider.GetObject("Server", new[] { "a" }));
            Assert.Equal("1", (string)stored.Element("Port"));

            // An ID it does not know updates the object of that name, under the object's own ID.
            provider.PutObject("Server", "<Server><ID>stale</ID><Name>a</Name><Port>2</Port></Server>");
            XElement updated = XElement.Parse(provider.GetObject("Server", new[] { "a" }));
            // Exactly one ID element may remain, and it must be the one assigned at first, so the
            // stale ID is neither stored nor added beside it.
            Assert.Equal(new[] { (string)stored.Element("ID") }, updated.Elements("ID").Select(e => e.Value));
            Assert.Equal("2", (string)updated.Element("Port"));
        }

        /// <summary>
        /// Each pair is an owner class and a class it can hold, for example OMFolder and OMDataset,
        /// whose collection name is OMDatasets as in the FullName cases above.
        /// </summary>
        [Theory]
        [InlineData(typeof(Root), typeof(Server))]
        [InlineData(typeof(Root), typeof(OMFolder))]
        [InlineData(typeof(Server), typeof(Library))]
        [InlineData(typeof(Server), typeof(BoundFolder))]
        [InlineData(typeof(Library), typeof(Dataset))]
        [InlineData(typeof(Dataset), typeof(Column))]
        [InlineData(typeof(Folder), typeof(Folder))]
        [InlineData(typeof(Folder), typeof(File))]
        [InlineData(typeof(BoundFolder), typeof(BoundLibrary))]
        [InlineData(typeof(BoundLibrary), typeof(BoundDataset))]
        [InlineData(typeof(OMFolder), typeof(OMFolder))]
        [InlineData(typeof(OMFolder), typeof(StoredProcess))]
        [InlineData(typeof(OMFolder), typeof(InformationMap))]
        [InlineData(typeof(OMFolder), typeof(Report))]
        [InlineData(typeof(OMFolder), typeof(StMReport))]
        [InlineData(typeof(OMFolder), typeof(BIReport))]
        [InlineData(typeof(OMFolder), typeof(EGProject))]
        [InlineData(typeof(OMFolder), typeof(OMDataset))]
        [InlineData(typeof(OMFolder), typeof(OMFile))]
        [InlineData(typeof(OMFolder), typeof(Dashboard))]
        [InlineData(typeof(OMFolder), typeof(Indicator))]
        public void FullNameUsesTheCollectionPropertyOfTheOwner(Type owner, Type item)
        {
            // Base.FullName writes ClassNameToCollectionName(item) and GetObject reads that property.
            PropertyInfo property = owner.GetProperty(Util.ClassNameToCollectionName(item.Name));
            Assert.NotNull(property);
            // Equal compares Type objects, so the property must be Collection itself and not a
            // subclass.
            Assert.Equal(typeof(Collection), property.PropertyType);
        }

        /// <summary>
        /// A non-empty format decides the type; an empty format lets the informat decide, so
        /// MMDDYY10. yields Date. For num with a null or BEST format the result is Numeric, and
        /// both char cases give Character. For any other type, a $ format gives Character, a bare
        /// 8.2 gives Numeric, and no format at all gives Unknown.
        /// </summary>
        [Theory]
        [InlineData("num", "DATE9.", "", ColumnType.Date)]
        [InlineData("num", "DOLLAR12.2", "", ColumnType.Currency)]
        [InlineData("num", "DATETIME20.", "", ColumnType.DateTime)]
        [InlineData("num", "B8601DT19.", "", ColumnType.DateTime)]
        [InlineData("num", "TIME8.", "", ColumnType.Time)]
        [InlineData("num", "PERCENT8.2", "", ColumnType.Percent)]
        [InlineData("num", "BEST12.", "", ColumnType.Numeric)]
        [InlineData("num", "", "MMDDYY10.", ColumnType.Date)]
        [InlineData("num", null, null, ColumnType.Numeric)]
        [InlineData("char", "$20.", "", ColumnType.Character)]
        [InlineData("char", "", "", ColumnType.Character)]
        [InlineData("other", "$CHAR10.", "", ColumnType.Character)]
        [InlineData("other", "8.2", "", ColumnType.Numeric)]
        [InlineData("other", "", "", ColumnType.Unknown)]
        public void ColumnDataTypeFollowsTypeAndFormats(string type, string format, string informat, ColumnType expected)
        {
            // DetermineType is private and static, so it is found by reflection; Invoke returns
            // the boxed enum, which Equal compares with the expected value.
            MethodInfo determineType = typeof(Column).GetMethod("DetermineType", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(expected, determineType.Invoke(null, new object[] { type, format, informat }));
        }

        /// <summary>
        /// The text splits into a name, a width and the decimals after the point: DOLLAR12.2 gives
        /// DOLLAR, 12 and 2. Lowercase names come back uppercase, a missing width or decimal part
        /// reads as 0, and a format made only of digits has an empty name.
        /// </summary>
        [Theory]
        [InlineData("DATE9.", "DATE", 9, 0)]
        [InlineData("DOLLAR12.2", "DOLLAR", 12, 2)]
        [InlineData("$20.", "$", 20, 0)]
        [InlineData("mmddyy10.", "MMDDYY", 10, 0)]
        [InlineData("8.2", "", 8, 2)]
        [InlineData("BEST.", "BEST", 0, 0)]
        public void FormatParsesNameWidthAndDecimals(string text, string name, int width, int decimals)
        {
            GARRETRAFormat format = GARRETRAFormat.Parse(text);
            // Comparing two arrays checks all three fields in one assertion; the boxed ints match
            // the int parameters.
            Assert.Equal(new object[] { name, width, decimals }, new object[] { format.Name, format.Width, format.Decimals });
        }

        /// <summary>
        /// Null, empty and whitespace-only text give no format object at all, not one with an empty
        /// name.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("  ")]
        public void NoFormatParsesToNull(string text)
        {
            Assert.Null(GARRETRAFormat.Parse(text));
        }

        /// <summary>
        /// 9.04.01M3P062415 reads as 9.4, then letter M and level 3. A version without the M part,
        /// such as 10.01, leaves letter '\0' and level 0, and null gives all zeros.
        /// </summary>
        [Theory]
        [InlineData("9.04.01M3P062415", 9.4, 'M', 3)]
        [InlineData("9.04.01M2P072314", 9.4, 'M', 2)]
        [InlineData("9.03.01M2P081512", 9.3, 'M', 2)]
        [InlineData("10.01", 10.1, '\0', 0)]
        [InlineData(null, 0.0, '\0', 0)]
        public void VersionParsesAsLibraryReadsIt(string version, double majorMinor, char letter, int level)
        {
            UtilityFunctions.VersionInfo info = UtilityFunctions.ParseGarretraVersionInfo(version);
            Assert.Equal(new object[] { majorMinor, letter, level }, new object[] { info.MajorMinor, info.TSLetter, info.TSLevel });
        }

        /// <summary>
        /// The StringBuilder is changed in place. The %USERID% and %PASSWORD% markers match in any
        /// case, and a null user ID falls back to the third argument, guest. Text with no marker,
        /// such as $, stays unchanged, and the $ inside p$1w is copied literally.
        /// </summary>
        [Theory]
        [InlineData("/home/%USERID%", "ann", "pw", "/home/ann")]
        [InlineData("%userid%.LIB(%Password%)", "ann", "p$1w", "ann.LIB(p$1w)")]
        [InlineData("/u/%USERID%", null, null, "/u/guest")]
        [InlineData("$", "ann", "pw", "$")]
        public void WildcardSubstitutePutsTheLoginIntoAFolderRoot(string root, string userid, string password, string expected)
        {
            var sb = new StringBuilder(root);
            Util.WildcardSubstitute(sb, userid, password, "guest", "none");
            Assert.Equal(expected, sb.ToString());
        }

        [Fact]
        public void UniqueKeysAreLettersAndDigitsOfTheAskedLengthAndCase()
        {
            // Passing true asks for lowercase keys and false for uppercase; both kinds hold only
            // letters and digits of the given length, and two keys drawn in a row must differ.
            string a = Util.GetUniqueKey(8, true), b = Util.GetUniqueKey(8, true), c = Util.GetUniqueKey(6, false);
            Assert.Matches("^[a-z0-9]{8}$", a);
            Assert.Matches("^[A-Z0-9]{6}$", c);
            Assert.NotEqual(a, b);
        }

        [Fact]
        public void QuotingAndEncodingGiveTextFitForAStatement()
        {
            // QuoteString wraps the text in the given quote character and doubles each one inside
            // it.
            Assert.Equal("'O''Hara'", UtilityFunctions.QuoteString("O'Hara", '\''));
            string encoded = GARRETRAEncryption.Encrypt("it's; secret");
            // The output is the prefix in the pattern followed by Base64 characters, and
            // encrypting the same input twice gives the same string.
            Assert.Matches(@"^\{GE1\}[A-Za-z0-9+/=]+$", encoded);
            Assert.Equal(encoded, GARRETRAEncryption.Encrypt("it's; secret"));
        }

        [Fact]
        public void SettingsShipWithDefaultsAndAPointedFileOverridesThem()
        {
            // With no override the shipped defaults apply, and FileURI must be a rooted path with
            // every %-marker already expanded; an unknown key gives null.
            Assert.Equal(eContentService.File, Broker.ContentServiceType);
            Assert.Equal("FALSE", SystemSettings.Get("Directory.SuppressAppName"));
            Assert.Equal("false", SystemSettings.Get("Directory.IgnoreDBMSLibraryPromptingVersionCheck"));
            Assert.StartsWith("http://127.0.0.1:", SystemSettings.Get("Directory.DAVURI"));
            Assert.True(System.IO.Path.IsPathRooted(SystemSettings.Get("Directory.FileURI")));
            Assert.DoesNotContain("%", SystemSettings.Get("Directory.FileURI"));
            Assert.Null(SystemSettings.Get("Directory.NoSuchKey"));
            // Point takes key and value pairs and overrides them until disposed. The value
            // %ApplicationData%/x is expanded on read, and keys not named, such as
            // Session.ValidMemName, keep their defaults.
            using (TestSettings.Point("Directory.ContentService", "dav", "Session.ValidVarName", "%ApplicationData%/x"))
            {
                Assert.Equal(eContentService.DAV, Broker.ContentServiceType);
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/x", SystemSettings.Get("Session.ValidVarName"));
                Assert.Equal("EXTEND", SystemSettings.Get("Session.ValidMemName"));
            }
            // After disposal the default content service is back, so the override cannot leak into
            // other tests.
            Assert.Equal(eContentService.File, Broker.ContentServiceType);
        }

        [Fact]
        public void GetObjectWalksTheFullNameOfAModelObject()
        {
            using (var broker = new Broker(new ProviderDouble()))
            {
                var local = (Server)broker.Root.Servers["local"];
                Assert.Equal("SDS://Servers/local", local.FullName);
                // GetObject must return the very instance held in Root.Servers, not an equal copy.
                Assert.Same(local, broker.GetObject(local.FullName));
            }
        }

        [Fact]
        public void BrokerNotifiesAMessageSentToItsReceiver()
        {
            using (var broker = new Broker(new ProviderDouble()))
            using (var received = new ManualResetEventSlim())
            {
                string text = null;
                // The handler records the sender, which carries the message text, and sets the
                // event so the test can block until delivery.
                broker.NotifyReceived += (sender, e) => { text = (string)sender; received.Set(); };
                // The message goes to the receiver name SDS.Model.Broker, which a live Broker
                // listens on.
                DMR.Send("SDS.Model.Broker", "refresh 101");
                // Waits up to ten seconds; false means no notification arrived.
                Assert.True(received.Wait(10000));
                Assert.Equal("refresh 101", text);
            }
        }

        /// <summary>
        /// Reports fixed identity values and a connected state, so a Broker can be built without
        /// reaching any server.
        /// </summary>
        private sealed class ProviderDouble : Provider
        {
            public override string ApplicationName { get { return "Tests"; } }
            public override string HostName { get { return "localhost"; } }
            public override string Port { get { return "0"; } }
            public override string UserName { get { return "tester"; } }
            public override bool IsConnected { get { return true; } }
            public override void Connect() { }
        }
    }
}
