/*
 * Checks three ways FNF assets get loaded: a sprite sheet is split into named frames with UVs, an
 * ogg clip arrives through a coroutine only after a frame step, and pointing the plugin at another
 * folder frees the previous folder's textures and materials. The last test puts FunkinPath back to
 * Data in a finally block, because the plugin setting is shared by every later test.
 */
using System;
using System.IO;
using RapBattle;
using UnityEngine;
using Xunit;

// The stand-in engine is one process-wide world: tests take turns with it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RapBattle.Tests
{
    // FNF art and sound load from data/ the way a battle loads them.
    public class AssetTests
    {
        /// <summary>
        /// The FNF folder copied next to the test build. Every asset path below is built under it.
        /// </summary>
        static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");

        /// <summary>
        /// An empty behaviour whose only job is to host the coroutines that LoadClip returns.
        /// </summary>
        class Runner : MonoBehaviour { }

        [Fact]
        public void NotesSheetGivesFramesInIndexOrderWithUvsFromThePng()
        {
            string images = Path.Combine(Data, "assets", "shared", "images");
            Atlas atlas = Atlas.Load(Path.Combine(images, "notes.png"), Path.Combine(images, "notes.xml"));
            Assert.Equal(64, atlas.Texture.width);
            Assert.Equal(32, atlas.Texture.height);
            var left = atlas.Anim("noteLeft");
            // The three noteLeft frames sit side by side in the 64-pixel-wide sheet, so their u
            // starts are 0, 16/64 and 32/64.
            Assert.Equal(new[] { 0f, 0.25f, 0.5f }, left.ConvertAll(f => f.Uv.x));
            AtlasFrame cropped = left[1];
            // Frame 1 is trimmed. Its UV covers 16 by 12 pixels of the 64 by 32 sheet, giving 0.25
            // by 0.375. Its v of 0.625 is counted from the bottom edge. The untrimmed size and
            // draw offset come back as separate fields.
            Assert.Equal(new Rect(0.25f, 0.625f, 0.25f, 0.375f), cropped.Uv);
            Assert.Equal((1f, 2f, 18f, 18f), (cropped.OffX, cropped.OffY, cropped.FrameW, cropped.FrameH));
            // An index past the end is clamped to the last frame, so frame 9 of three is the very
            // same object as left[2].
            Assert.Same(left[2], atlas.Frame("noteLeft", 9));
            Assert.Equal(0f, atlas.Frame("noteUp", 0).Uv.y);   // the bottom row: v counts from the bottom up
            // A missing image makes Load return null instead of throwing.
            Assert.Null(Atlas.Load(Path.Combine(images, "missing.png"), Path.Combine(images, "notes.xml")));
        }

        [Fact]
        public void LoadClipDeliversTheOggThroughTheFrameLoop()
        {
            var runner = new GameObject("clip loader").AddComponent<Runner>();
            string songs = Path.Combine(Data, "assets", "songs", "warmup");
            AudioClip inst = null, missing = null;
            bool missingDone = false;
            runner.StartCoroutine(FnfAssets.LoadClip(Path.Combine(songs, "Inst.ogg"), true, c => inst = c));
            runner.StartCoroutine(FnfAssets.LoadClip(Path.Combine(songs, "Inst-nobody.ogg"), true, c => { missing = c; missingDone = true; }));
            // The missing file reports null during StartCoroutine itself. The real ogg does not
            // arrive until a frame has run.
            Assert.True(missingDone);
            Assert.Null(missing);
            Assert.Null(inst);
            Host.Step(1f / 60f);
            Assert.NotNull(inst);
            Assert.Equal("Inst", inst.name);
            Assert.Equal(22050, inst.frequency);
            Assert.Equal(9f, inst.length, 2);
            UnityEngine.Object.DestroyImmediate(runner.gameObject);
        }

        [Fact]
        public void ArtFromAnotherFolderLetsGoOfTheLastFoldersArt()
        {
            // Rescan points the plugin at data/. EnsureTextures then loads the note, rating and
            // Boyfriend art, and the test keeps references to it.
            SongTests.Rescan(() => RapBattlePlugin.FunkinPath.Value = Data);
            FnfAssets.EnsureTextures();
            BfSprite bf = BfSprite.Create(Vector3.zero, 2f);
            Texture2D notes = FnfAssets.Notes.Texture, sick = FnfAssets.Ratings[0];
            Material bfMaterial = bf.Go.GetComponent<MeshRenderer>().sharedMaterial;
            Texture bfSheet = bfMaterial.mainTexture;
            bf.Destroy();
            try
            {
                // Data plus "." names the same folder through a different path string. That
                // difference alone is enough for the art to be loaded again.
                SongTests.Rescan(() => RapBattlePlugin.FunkinPath.Value = Path.Combine(Data, "."));
                FnfAssets.EnsureTextures();
                bf = BfSprite.Create(Vector3.zero, 2f);
                bf.Destroy();
                // A frame step lets the destroyed objects go. Unity's overloaded == then reports
                // the old references as null.
                Host.Step(1f / 60f);
                Assert.True(FnfAssets.Notes.Texture != null && FnfAssets.Ratings[0] != null);
                Assert.True(notes == null && sick == null, "the note and rating textures stay loaded");
                Assert.True(bfMaterial == null && bfSheet == null, "Boyfriend's sheet stays loaded");
            }
            finally { SongTests.Rescan(() => RapBattlePlugin.FunkinPath.Value = Data); }
        }
    }
}
