/*
 * Tests the canvas of tiles by driving a Player with input command strings and reading back drawn
 * controls, camera state and the results of canvas rules called by name. The first three tests
 * send real drags and wheel steps. The last test checks the pure rect rules directly: mapping
 * between normalized canvas rects and GUI pixels, hit testing of tile edges, and clamped moves and
 * resizes.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace TestGirlTTS.Tests
{
    public sealed class CanvasTests
    {
        /// <summary>
        /// The first two labels are skipped, and the rest are kept in drawn order, so the last
        /// entry is the tile drawn over the others.
        /// </summary>
        private static string[] CanvasLabels(Player player) => player.Texts("Label").Skip(2).ToArray();

        [Fact]
        public void ALeftDragMovesATileBringsItToFrontAndTheCursorFollows()
        {
            using var player = new Player();
            var before = player.Control("Mia", 1).rect;
            // The drag moves by (40, 20) pixels, so the tile's rect must shift by the same
            // amounts, and Mia must become the last label drawn.
            player.Do("drag 615 360 655 380");
            Assert.Equal(new[] { "Test Girl", "Mia" }, CanvasLabels(player));
            var after = player.Control("Mia", 1).rect;
            Assert.Equal(before.x + 40f, after.x, 0.01f);
            Assert.Equal(before.y + 20f, after.y, 0.01f);
            Assert.NotNull(UnityEngine.Cursor.current);
        }

        [Fact]
        public void AnEdgeDragResizesTheTile()
        {
            using var player = new Player();
            float width = player.Control("Test Girl", 1).rect.width;
            // Starting at x 1144, on the right edge of Test Girl's tile, a 40-pixel drag to the
            // left must narrow the tile by exactly 40 pixels.
            player.Do("drag 1144 380 1104 380");
            Assert.Equal(width - 40f, player.Control("Test Girl", 1).rect.width, 0.01f);
        }

        [Fact]
        public void AMiddleDragPansAndTheWheelZoomsTheTilesCamera()
        {
            using var player = new Player();
            var camera = Camera.main;
            float x = camera.transform.position.x;
            player.Do("drag 968 380 1068 380 middle");
            // A 100-pixel middle drag is expected to move the tile camera by 0.15 units in x.
            Assert.Equal(x + 0.15f, camera.transform.position.x, 0.001f);
            player.Do("scroll 968 380 3");
            // After three wheel steps the field of view must be 30 / e^-0.24 ≈ 38.14 degrees.
            Assert.Equal(30f / Mathf.Exp(-0.24f), camera.fieldOfView, 0.01f);
        }

        [Fact]
        public void TheCanvasRectRulesMapHitMoveAndResize()
        {
            var canvas = new Rect(532f, 0f, 1388f, 1000f);
            // With canvas (532, 0, 1388, 1000), x is 532 + 0.42 * 1388 = 1114.96. Normalized y
            // counts from the bottom, so GUI y is (1 - 0.12 - 0.7) * 1000 = 180.
            var gui = (Rect)Player.Rule("CanvasToGuiRect", new Rect(0.42f, 0.12f, 0.42f, 0.7f), canvas);
            Assert.Equal(new[] { 1114.96f, 180f, 582.96f, 700f }, new[] { gui.x, gui.y, gui.width, gui.height }, new Near());
            var back = (Rect)Player.Rule("GuiToCanvasRect", gui, canvas);
            Assert.Equal(new[] { 0.42f, 0.12f, 0.42f, 0.7f }, new[] { back.x, back.y, back.width, back.height }, new Near());
            // The off-canvas rect must come back with x clamped to 1 and y to 0. Its width is
            // raised from 20 / 1388 ≈ 0.014 to 0.08, and its height is cut from 2 to 1.
            var clamped = (Rect)Player.Rule("GuiToCanvasRect", new Rect(2500f, -300f, 20f, 2000f), canvas);
            Assert.Equal(new[] { 1f, 0f, 0.08f, 1f }, new[] { clamped.x, clamped.y, clamped.width, clamped.height }, new Near());

            var tile = new Rect(100f, 100f, 200f, 100f);
            string Hit(float x, float y) => Player.Rule("HitTestCanvasRect", tile, new Vector2(x, y)).ToString();
            // The tile spans x 100..300 and y 100..200, with y growing downward. Points 9 pixels
            // outside an edge still hit it, but 11 pixels outside hits nothing, so the edge band
            // ends between those distances.
            Assert.Equal(new[] { "TopLeft", "BottomRight", "Right", "Top", "Move", "None" },
                new[] { Hit(95f, 95f), Hit(305f, 205f), Hit(309f, 150f), Hit(200f, 91f), Hit(200f, 150f), Hit(89f, 150f) });

            var bounds = new Rect(0f, 0f, 400f, 300f);
            Rect Drag(string mode, float dx, float dy) => (Rect)Player.Rule("ResizeOrMoveCanvasRect", tile, new Vector2(dx, dy), Mode(mode), bounds);
            // A move of (500, 500) must stop with the 200 by 100 tile flush against the 400 by 300
            // bounds, at (200, 200).
            Assert.Equal(new Rect(200f, 200f, 200f, 100f), Drag("Move", 500f, 500f));
            // The left edge stays fixed relative to the right edge at 300: the width stops at 120
            // instead of 50. A top drag past the bounds stops at y 0, keeping the bottom at 200.
            Assert.Equal(new Rect(180f, 100f, 120f, 100f), Drag("Left", 150f, 0f));
            Assert.Equal(new Rect(100f, 0f, 200f, 200f), Drag("Top", 0f, -150f));
            // Shrinking by (150, 50) from the bottom-right corner leaves the width at 120 and the
            // height at 100, rather than 50 and 50.
            Assert.Equal(new Rect(100f, 100f, 120f, 100f), Drag("BottomRight", -150f, -50f));
        }

        /// <summary>
        /// CanvasDragMode is a non-public nested enum, so it is found by reflection. Enum.Parse
        /// throws if the name matches no member.
        /// </summary>
        private static object Mode(string name) =>
            Enum.Parse(typeof(WindowsTtsReader).GetNestedType("CanvasDragMode", BindingFlags.NonPublic), name);

        /// <summary>
        /// Floats are compared within 0.01. One hash for every value keeps hash-based grouping from
        /// separating values that Equals calls near.
        /// </summary>
        private sealed class Near : System.Collections.Generic.IEqualityComparer<float>
        {
            public bool Equals(float a, float b) => Math.Abs(a - b) < 0.01f;
            public int GetHashCode(float value) => 0;
        }
    }
}
