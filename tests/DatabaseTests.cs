/*
 * Drives the database and package singletons directly inside a running game, covering word lookup
 * by first letter, search, update and removal, soft-deleted links between words, phrases and
 * categories, copying of package media into a local folder when package rows are edited, package
 * path helpers, a package download coroutine and closing the database. Each test builds its own
 * Game from the shared ServerFixture and disposes it at the end. The assertions on starting
 * counts, such as 12 words and 3 categories, rely on each test seeing the seeded package again.
 * The "game" collection keeps these tests from running in parallel with the other classes that
 * share the fixture.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class DatabaseTests
    {
        /// <summary>
        /// Server fixture injected by xUnit through the "game" collection; every test hands it to a
        /// new Game.
        /// </summary>
        readonly ServerFixture _server;
        public DatabaseTests(ServerFixture server) { _server = server; }

        // J24
        [Fact]
        public void CallsForOtherCallersWork()
        {
            using var game = new Game(_server).Play();
            var db = DatabaseManager.Instance;
            // The seeded package holds 12 words, and lookup by a letter with no words, such as
            // 'x', returns null instead of throwing. An accented initial such as 'á' is accepted
            // as a lookup key.
            Assert.Equal(12, db.GetAllWords().Count);
            Assert.Equal("gato", db.GetRandomWordByLetter('g').name);
            Assert.Null(db.GetRandomWordByLetter('x'));
            Assert.Equal("árbol", db.GetRandomWordByLetter('á').name);

            // Only one word starts with 'g', which is why the same lookup returns null once this
            // word is removed below.
            var gato = db.GetRandomWordByLetter('g');
            gato.name = "gatito";
            // UpdateWord writes the in-memory rename back, so a prefix search for "gat" finds the
            // new name and no longer the old one.
            db.UpdateWord(gato);
            Assert.Equal(new[] { "gatito" }, db.SearchWords("gat").Select(w => w.name));
            // Removing the word takes the total from 12 to 11 and leaves no word under 'g'.
            db.RemoveWord(gato);
            Assert.Null(db.GetRandomWordByLetter('g'));
            Assert.Equal(11, db.GetAllWords().Count);

            var nature = db.GetAllCategoryItems().Single(c => c.name == "Naturaleza");
            // luna is the only word under 'l', so removing it leaves that letter empty.
            db.RemoveWord(db.GetWordsFromCategory(nature).Single(w => w.name == "luna"));
            Assert.Null(db.GetRandomWordByLetter('l'));
            var sol = db.GetWordsFromCategory(nature).Single(w => w.name == "sol");
            // Renaming sol to tierra moves it from 's' to 't': 's' then has no word, and both the
            // letter lookup and the search follow the stored name.
            sol.name = "tierra";
            db.UpdateWord(sol);
            Assert.Null(db.GetRandomWordByLetter('s'));
            Assert.Equal("tierra", db.GetRandomWordByLetter('t').name);
            Assert.Equal(new[] { "tierra" }, db.SearchWords("tie").Select(w => w.name));

            var packages = PackageManager.Instance;
            // Package assets resolve under <data>/SL_Chile_CL, with dictionary and story images
            // under assets/dictionaries and assets/stories. Local edits use a parallel tree under
            // <data>/local/SL_Chile_CL, and a null word asset name yields an empty string rather
            // than a path.
            var root = Path.Combine(game.Data, "SL_Chile_CL");
            Assert.Equal(Path.Combine(root, "cover.png"), packages.GetCurrentPackageAssetsPath("cover.png"));
            Assert.Equal(Path.Combine(root, "assets", "dictionaries", "a.png"), packages.GetDictionariesPath("a.png"));
            Assert.Equal(Path.Combine(root, "assets", "stories", "c.png"), packages.GetStoriesPath("c.png"));
            Assert.Equal(string.Empty, packages.GetWordAssetsPath(null));
            Assert.True(Directory.Exists(packages.GetLocalWordsPath()));
            Assert.Equal(Path.Combine(game.Data, "local", "SL_Chile_CL", "assets", "stories", "s.png"), packages.GetLocalStoriesPath("s.png"));

            // The download runs as a coroutine, and the test polls until its callback hands back
            // the request. The fixture server's URL is passed to the component as _baseUrl before
            // the download starts.
            var web = Player.Kit.Go("Web").AddComponent<WebRequestManager>();
            Player.Kit.With(web, "_baseUrl", _server.Url);
            UnityWebRequest request = null;
            web.StartCoroutine(web.DownloadPackage("PE", r => request = r));
            game.Until(() => request != null);
            Assert.Equal(UnityWebRequest.Result.Success, request.result);
            Assert.Equal((byte)'P', request.downloadHandler.data[0]);

            // Once the database is closed, any later query is expected to throw; ThrowsAny accepts
            // any exception type.
            db.CloseDB();
            Assert.ThrowsAny<System.Exception>(() => db.GetAllPhrases());
        }

        [Fact]
        public void EditingAPackageWordCopiesItsMediaOnceAndDropsReplacedLocalFiles()
        {
            using var game = new Game(_server).Play();
            var db = DatabaseManager.Instance;
            // Local folder that receives copies of package word media once a package word is
            // edited.
            var local = Path.Combine(game.Data, "local", "SL_Chile_CL", "assets", "words");
            var casa = db.SearchWords("casa").Single();
            casa.name = "casita";
            db.UpdateWord(casa);
            // Renaming a package word copies all three of its media files here and sets is_local
            // to 1. Sorting ordinally makes the comparison independent of directory enumeration
            // order.
            Assert.Equal(new[] { "casa.png", "casa_hands.mp4", "casa_mouth.mp4" }, Directory.GetFiles(local).Select(Path.GetFileName).OrderBy(f => f, System.StringComparer.Ordinal));
            Assert.Equal(1, casa.is_local);

            // Replacing only the image deletes the local casa.png copied by the rename, while the
            // copied videos whose fields didn't change stay in place.
            casa.image = "casita.png";
            db.UpdateWord(casa);
            Assert.False(File.Exists(Path.Combine(local, "casa.png")));
            Assert.True(File.Exists(Path.Combine(local, "casa_hands.mp4")));

            var familia = db.GetAllCategoryItems().Single(c => c.name == "Familia");
            // The category is updated from a fresh CategoryItem marked local. Renamed to Abuelos
            // it comes first, because the list is ordered by name ("Ab" sorts before "An"), and
            // its package image is copied into the local categories folder.
            db.UpdateCategory(new CategoryItem { id = familia.id, name = "Abuelos", image = familia.image, is_local = 1 });
            Assert.Equal("Abuelos", db.GetAllCategoryItems()[0].name);
            Assert.True(File.Exists(Path.Combine(game.Data, "local", "SL_Chile_CL", "assets", "categories", "familia.png")));
        }

        [Fact]
        public void LinksAreSoftDeletedAndReactivatedNotDuplicated()
        {
            using var game = new Game(_server).Play();
            var db = DatabaseManager.Instance;
            var perro = db.SearchWords("perro").Single();
            var phrase = db.GetAllPhrases().Single(p => p.name == "El gato y el perro");
            // Removing the link hides it from both sides of the word–phrase relation.
            db.RemoveWordFromPhrase(perro, phrase);
            Assert.Equal(new[] { "gato" }, db.GetWordsFromPhrase(phrase).Select(w => w.name));
            Assert.Empty(db.GetPhrasesFromWord(perro));
            // Associating twice must reactivate the one soft-deleted link rather than add rows; a
            // second row would make perro appear twice. OrderBy keeps the check independent of
            // return order.
            db.AssociateWordToPhrase(perro, phrase);
            db.AssociateWordToPhrase(perro, phrase);
            Assert.Equal(new[] { "gato", "perro" }, db.GetWordsFromPhrase(phrase).Select(w => w.name).OrderBy(n => n));

            var animals = db.GetAllCategoryItems().Single(c => c.name == "Animales");
            // The same soft delete and reactivation applies to category links. Here the result is
            // compared unsorted, so gato is expected before perro.
            db.RemoveWordFromCategory(perro, animals);
            Assert.Equal(new[] { "gato" }, db.GetWordsFromCategory(animals).Select(w => w.name));
            db.AssociateWordToCategory(perro, animals);
            Assert.Equal(new[] { "gato", "perro" }, db.GetWordsFromCategory(animals).Select(w => w.name));

            // New category ids come after the three seeded ones, and the alphabetical list places
            // Bebidas between Animales and Familia.
            var added = db.AddNewCategory(new CategoryItem { name = "Bebidas", image = "b.png", is_local = 1 });
            Assert.True(added.id > 3);
            Assert.Equal(new[] { "Animales", "Bebidas", "Familia", "Naturaleza" }, db.GetAllCategoryItems().Select(c => c.name));
            // Removing the added category brings the count back to 3, and the removed phrase no
            // longer appears by id.
            db.RemoveCategory(added);
            db.RemovePhrase(phrase);
            Assert.DoesNotContain(db.GetAllPhrases(), p => p.id == phrase.id);
            Assert.Equal(3, db.GetAllCategoryItems().Count);
        }
    }
}
