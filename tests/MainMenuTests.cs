/*
 * Checks the main menu by booting the player against the shared packages server and acting as a
 * user would. The tests list, download and update packages, pick one in the dropdown, restart to
 * see what persists and switch the language. Each test owns a Game on a fresh data folder. Tests
 * that change the shared server by bumping a version or moving a package folder undo it in a
 * finally block, so later tests see the sample packages again. One test calls
 * WebRequestManager.DownloadPackage directly to check downloads that must be refused.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class MainMenuTests
    {
        readonly ServerFixture _server;
        /// <summary>
        /// xUnit passes in the collection's single ServerFixture.
        /// </summary>
        public MainMenuTests(ServerFixture server) { _server = server; }

        // J1
        [Fact]
        public void BootShowsTheMainMenuWithThePlaceholderAndEnterDisabled()
        {
            using var game = new Game(_server);
            Assert.Equal("Main Menu", game.Scene);
            Assert.NotNull(game.Find("PersistentManager"));
            Assert.Equal(new[] { "Click on Get Packages" }, game.Get<TMP_Dropdown>("Canvas/_packageDropdown").options.Select(o => o.text));
            Assert.False(game.Get<Button>("Canvas/_enterButton").interactable);
            Assert.Equal(Player.Session.Version, game.Text("Canvas/VersionAnnouncer"));
        }

        [Fact]
        public void StartDropsPackagesWhoseFolderIsGoneAndRestoresTheSavedSelection()
        {
            using var game = new Game(_server);
            game.Download("Chile");
            game.Download("Peru");
            // Index 1 is Peru, so the restart has to bring back a selection other than the
            // default.
            game.Do("select Canvas/_packageDropdown 1");
            game.Restart();
            Assert.Equal(new[] { "Chile", "Peru" }, game.Get<TMP_Dropdown>("Canvas/_packageDropdown").options.Select(o => o.text));
            Assert.Equal(1, game.Get<TMP_Dropdown>("Canvas/_packageDropdown").value);
            Assert.Equal(412, game.Get<TMP_Dropdown>("Canvas/_packageDropdown").options[1].image.texture.width - 8);

            // Peru's extracted folder is deleted behind the player's back. On the next start its
            // entry leaves the dropdown, the selection falls back to index 0, and the saved
            // Downloaded_Packages preference no longer names it.
            Directory.Delete(Path.Combine(game.Data, "SL_Peru_PE"), true);
            game.Restart();
            Assert.Equal(new[] { "Chile" }, game.Get<TMP_Dropdown>("Canvas/_packageDropdown").options.Select(o => o.text));
            Assert.Equal(0, game.Get<TMP_Dropdown>("Canvas/_packageDropdown").value);
            Assert.DoesNotContain("Peru", PlayerPrefs.GetString("Downloaded_Packages"));
        }

        // J2
        [Fact]
        public void GetPackagesListsOneRowAPackage()
        {
            using var game = new Game(_server);
            game.ListPackages();
            var rows = game.Children(Game.Rows).ToList();
            // The sample packages give exactly two rows, Chile then Peru, each offering Download;
            // only the first row's version is checked.
            Assert.Equal(new[] { "Chile", "Peru" }, rows.Select(r => game.Text(r + "/_countryText")));
            Assert.All(rows, r => Assert.Equal("Download", game.Text(r + "/_downloadButton/Text")));
            Assert.Equal("1.0.0", game.Text(rows[0] + "/_versionText"));
        }

        [Fact]
        public void APackageRowOffersDownloadUpdateOrAlreadyDownloaded()
        {
            using var game = new Game(_server);
            game.Download("Chile");
            game.ListPackages();
            var chile = game.Row("Chile") + "/_downloadButton";
            // An installed package at the server's version shows Downloaded and cannot be clicked.
            Assert.Equal("Downloaded", game.Text(chile + "/Text"));
            Assert.False(game.Get<Button>(chile).interactable);
            Assert.Equal("Download", game.Text(game.Row("Peru") + "/_downloadButton/Text"));
            try
            {
                // Bumping the server-side version makes the same installed package show Update,
                // clickable and tinted orange.
                _server.SetVersion("CL", "1.1.0");
                game.ListPackages();
                chile = game.Row("Chile") + "/_downloadButton";
                Assert.Equal("Update", game.Text(chile + "/Text"));
                Assert.True(game.Get<Button>(chile).interactable);
                Assert.Equal(new Color(0.95f, 0.6f, 0.1f), game.Get<Image>(chile).color);
            }
            finally
            {
                // The version is restored even when an assertion fails, since every later test in
                // the collection uses the same server copy.
                _server.SetVersion("CL", "1.0.0");
            }
        }

        [Fact]
        public void AFailedListRequestIsLoggedAndLeavesTheListEmpty()
        {
            // Port 1 on loopback is given as the server address so the list request fails; the
            // test waits for the logged message rather than for rows.
            using var game = new Game(_server, url: "http://127.0.0.1:1/api");
            game.Do("click Canvas/GetPackagesButton");
            game.Until(() => game.Log.Any(l => l.Contains("Failed to retrieve packages")));
            Assert.Empty(game.Children(Game.Rows));
        }

        // J3
        [Fact]
        public void DownloadExtractsRecordsAndSelectsThePackage()
        {
            using var game = new Game(_server);
            game.Download("Chile");
            game.Download("Peru");
            // The third download updates Chile to 1.1.0. Afterwards the dropdown still lists each
            // package once and selects Chile at index 0, which survives the restart below.
            _server.SetVersion("CL", "1.1.0");
            try
            {
                game.Download("Chile");
            }
            finally
            {
                _server.SetVersion("CL", "1.0.0");
            }
            Assert.True(File.Exists(Path.Combine(game.Data, "SL_Chile_CL", "data", "SL_Chile_CL.sqlite")));
            Assert.True(File.Exists(Path.Combine(game.Data, "SL_Chile_CL", "assets", "words", "gato_hands.mp4")));
            // After a successful extraction the archive Chile_zip is gone, unlike the bad-archive
            // case further down, where it stays.
            Assert.False(File.Exists(Path.Combine(game.Data, "Chile_zip")));
            var dropdown = game.Get<TMP_Dropdown>("Canvas/_packageDropdown");
            Assert.Equal(new[] { "Chile", "Peru" }, dropdown.options.Select(o => o.text));
            Assert.Equal(0, dropdown.value);
            Assert.True(game.Get<Button>("Canvas/_enterButton").interactable);
            Assert.False(game.Active("Canvas/_availablePackagesWindow"));
            // The progress label, read after the window has closed, holds a whole number and a
            // percent sign, such as 100%.
            Assert.Matches(@"^\d+%$", game.Text("Canvas/_loadingWindow/_progressText"));
            game.Restart();
            Assert.Equal(0, game.Get<TMP_Dropdown>("Canvas/_packageDropdown").value);
        }

        [Fact]
        public void AFailedDownloadShowsTheErrorForThreeSeconds()
        {
            using var game = new Game(_server);
            game.ListPackages();
            var moved = _server.Folder + "-PE";
            // The server's PE folder is moved away after the list is shown, so Peru's row stays on
            // screen while its download fails.
            Directory.Move(Path.Combine(_server.Folder, "PE"), moved);
            try
            {
                game.Do($"click {game.Row("Peru")}/_downloadButton");
                game.Until(() => game.Active("Canvas/_messagePanel"));
            }
            finally
            {
                // The folder is moved back before the assertions run, so a failure below cannot
                // leave the shared server without Peru.
                Directory.Move(moved, Path.Combine(_server.Folder, "PE"));
            }
            Assert.Equal("The package could not be downloaded", game.Text("Canvas/_messagePanel/MessageText"));
            Assert.False(Directory.Exists(Path.Combine(game.Data, "SL_Peru_PE")));
            // Running 3.2 seconds goes just past the three seconds the error stays up.
            game.Run(3.2f);
            Assert.False(game.Active("Canvas/_messagePanel"));
        }

        [Fact]
        public void DownloadRefusesPathsOutsideTheDataFolderAndBadZips()
        {
            using var game = new Game(_server);
            var web = game.Get<WebRequestManager>("Canvas/WebRequestManager");
            bool? outside = null;
            // The name "../../escaped" would place the archive two levels above the data folder,
            // so the callback gets false, nothing is written there, and the refusal is logged.
            web.StartCoroutine(web.DownloadPackage(new Package { name = "../../escaped", identifier = "CL" }, null, ok => outside = ok));
            game.Until(() => outside.HasValue);
            Assert.False(outside);
            Assert.False(File.Exists(Path.Combine(game.Data, "..", "..", "escaped_zip")));
            Assert.Contains(game.Log, l => l.Contains("outside of the data folder"));

            // With _downloadPath set to "/packages?package=", the callback gets false for Chile
            // but Chile_zip is left in the data folder.
            Player.Kit.With(web, "_downloadPath", "/packages?package=");
            bool? badZip = null;
            web.StartCoroutine(web.DownloadPackage(new Package { name = "Chile", identifier = "CL" }, null, ok => badZip = ok));
            game.Until(() => badZip.HasValue);
            Assert.False(badZip);
            Assert.True(File.Exists(Path.Combine(game.Data, "Chile_zip")));
        }

        // J6
        [Fact]
        public void TheLanguageDropdownSwitchesTheMenuTexts()
        {
            using var game = new Game(_server);
            Assert.Equal(new[] { "English", "Español" }, game.Get<TMP_Dropdown>("Canvas/LocaleDropdown").options.Select(o => o.text));
            // Index 1 is Español, and the title, the placeholder option and the button label all
            // switch with it.
            game.Do("select Canvas/LocaleDropdown 1");
            Assert.Equal("Diccionario de Lengua de Señas", game.Text("Canvas/Title"));
            Assert.Equal("Haz clic en Obtener paquetes", game.Get<TMP_Dropdown>("Canvas/_packageDropdown").options.Single().text);
            Assert.Equal("Obtener paquetes", game.Text("Canvas/GetPackagesButton/Text"));
        }
    }
}
