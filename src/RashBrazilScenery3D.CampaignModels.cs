using UnityEngine;
using static RashCourse;

public sealed partial class RashBrazilScenery3D : MonoBehaviour
{
    static partial class Kit
    {
        static void Board(Builder b, Model m, float width)
        {
            // Without art info the board fills the top of the unit height, and the shape falls to
            // the diamond branch. For example, width .4 gives bottom .6, height .4 and center .8.
            var art = ArtInfo(m.id); float bottom = art?.boardBottom ?? Mathf.Clamp01(1f - width), shape = art?.shape ?? 2, height = 1f - bottom, center = (1f + bottom) * 0.5f;
            var dark = new Color(0.38f, 0.42f, 0.40f);
            // The post runs from the ground to .9 and sits .009 behind the board face.
            b.Cylinder(new Vector3(0f, 0.45f, -0.009f), 0.0065f, 0.9f, trim, 8, default, 7f);
            if (shape == 0) b.Box(new Vector3(0f, center, 0f), new Vector3(width * 0.98f, height, 0.0015f), dark, 7f);
            else if (shape == 1) b.Cylinder(new Vector3(0f, center, 0f), width * 0.49f, 0.0015f, dark, 24, Quaternion.Euler(90, 0, 0), 7f);
            else if (shape == 3) b.Cylinder(new Vector3(0f, center, 0f), width * 0.5f, 0.0015f, dark, 8, Quaternion.Euler(90, 0, 0) * Quaternion.Euler(0, 22.5f, 0), 7f);
            else if (shape == 4)
            {
                var a = new Vector3(0f, 1f, -0.00075f); var r = new Vector3(width * 0.49f, bottom, -0.00075f); var l = new Vector3(-width * 0.49f, bottom, -0.00075f);
                // The back triangle reverses the winding (a, l, r) so it faces the other way. It
                // sits .0015 behind the front one, so the two faces straddle z = 0 like the
                // .0015-thick box.
                b.Tri(a, r, l, dark, 7f); b.Tri(a + Vector3.forward * 0.0015f, l + Vector3.forward * 0.0015f, r + Vector3.forward * 0.0015f, dark, 7f);
            }
            else
            {
                float x = width * 0.49f;
                var top = new Vector3(0, 1, -0.00075f); var outer = new Vector3(x, center, -0.00075f); var bottomPoint = new Vector3(0, bottom, -0.00075f); var inner = new Vector3(-x, center, -0.00075f);
                // Like the triangle, the diamond is two single-sided quads with opposite winding,
                // one board thickness apart.
                b.Quad(top, outer, bottomPoint, inner, dark, 7f); b.Quad(top + Vector3.forward * .0015f, inner + Vector3.forward * .0015f, bottomPoint + Vector3.forward * .0015f, outer + Vector3.forward * .0015f, dark, 7f);
            }
        }
        /// <summary>
        /// Returns false for anything not built here so the caller can handle it. Boards are
        /// checked before category, so a board model in any category takes this path.
        /// </summary>
        public static bool CampaignBuild(Builder b, Model m)
        {
            if (IsBoard(m)) { Board(b, m, Width(m)); return true; }
            if (m.category == "building" && m.id >= 290) { CampaignBuilding(b, m); return true; }
            if (m.category == "tree")
            {
                if (m.id == 316) { Rocks(b, false); return true; }
                if (GroundFoliage(m.id))
                {
                    // Ground foliage keeps unit height. 271–278 become a low box, and the rest
                    // become two splayed beams.
                    b.PreserveUnitHeight = true;
                    if (m.id >= 271 && m.id <= 278) b.Box(new Vector3(0, .18f, 0), new Vector3(Width(m) * .65f, .32f, .35f), green, 4f);
                    else for (int s = -1; s <= 1; s += 2) b.Beam(Vector3.zero, new Vector3(s * .12f, .32f, 0), .014f, wood, 0, 6);
                    return true;
                }
                CampaignTree(b, m); return true;
            }
            // Categories other than prop stop here and are left to the caller.
            if (m.category != "prop") return false;
            int id = m.id;
            // These props are built as buildings. 297 and 298 fall into the steep list and 387
            // into the thatch list.
            if (id == 297 || id == 298 || id == 387) { CampaignBuilding(b, m); return true; }
            if (id == 4 || id == 121)
            {
                b.Cylinder(Vector3.up * .5f, .018f, 1, wood, 8, default, 2);
                // 121 adds two crossbars .1 apart, each carrying three small cylinders.
                if (id == 121) for (int t = 0; t < 2; t++)
                    { b.Box(new Vector3(0, .83f + t * .1f, 0), new Vector3(.37f, .025f, .03f), wood); for (int i = -1; i <= 1; i++) b.Cylinder(new Vector3(i * .13f, .86f + t * .1f, 0), .014f, .05f, stone, 6, default, 2); }
                return true;
            }
            if (id == 13)
            {
                for (int row = 0; row < 3; row++) for (int i = 0; i < 2; i++) b.Box(new Vector3((i - .5f) * .45f, .17f + row * .3f, 0), new Vector3(.43f, .28f, .45f), stone);
                return true;
            }
            if (id == 119) { Windmill(b); return true; }
            if (id == 122 || id == 123 || id == 455 || id == 453 || id == 454) { Lamp(b, id); return true; }
            if (id == 125)
            {
                b.Cylinder(Vector3.up * .45f, .025f, .9f, wood, 8, default, 2);
                b.Box(new Vector3(0, .66f, 0), new Vector3(.32f, .06f, .07f), roof); b.Box(new Vector3(0, .55f, 0), new Vector3(.16f, .31f, .13f), roof);
                b.Sphere(new Vector3(0, .84f, 0), new Vector3(.08f, .1f, .07f), wall, 4, 7, 3);
                b.Cylinder(new Vector3(0, .94f, 0), .12f, .035f, wood, 10, default, 2);
                return true;
            }
            if (id == 128 || id == 283) { Phone(b, id == 283); return true; }
            if (id == 129) { b.Box(Vector3.up * .06f, new Vector3(.6f, .12f, .6f), stone); b.Cone(Vector3.up * .5f, .23f, .78f, .06f, roof, 10); return true; }
            // The bands have radius .355 against the body's .34 so they stand out from the
            // surface.
            if (id == 130) { b.Cylinder(Vector3.up * .49f, .34f, .93f, roof, 18); for (int r = 0; r < 3; r++) b.Cylinder(Vector3.up * (.12f + r * .36f), .355f, .045f, dark, 18, default, 7); b.Cylinder(new Vector3(.13f, .98f, 0), .055f, .035f, dark, 10, default, 2); return true; }
            if (id == 132) { b.Beam(Vector3.zero, new Vector3(0, .75f, 0), .024f, wood, 0, 6); for (int side = -1; side <= 1; side += 2) b.Box(new Vector3(side * .2f, .91f, 0), new Vector3(.25f, .25f, .04f), roof); b.Box(new Vector3(0, .65f, .02f), new Vector3(.48f, .48f, .045f), roof); return true; }
            if (id >= 139 && id <= 144) { Fence(b, id); return true; }
            if (id == 280 || id == 281) { StoneWall(b, id == 281); return true; }
            if (id == 307) { Rocks(b, true); return true; }
            if (id == 327) { Snowman(b); return true; }
            if (id >= 359 && id <= 361) { VineFence(b); return true; }
            // "and" binds tighter than "or", so this matches 365–368 plus the four single ids.
            if (id is >=365 and <=368 or 376 or 444 or 445 or 451) { Statue(b, id); return true; }
            if ((id >= 446 && id <= 449) || id == 468) { if (id == 468) b.Cylinder(Vector3.up * .5f, .18f, 1, stone, 12); else { b.Box(Vector3.up * .5f, new Vector3(Width(m) * .92f, 1, .13f), roof); b.Box(new Vector3(0, .05f, 0), new Vector3(Width(m) * 1.05f, .1f, .19f), stone); } return true; }
            if (id == 452) { Torii(b); return true; }
            return false;
        }
        static void SideWindows(Builder b, float width, float depth, float y, int count)
        {
            for (int side = -1; side <= 1; side += 2) for (int i = 0; i < count; i++)
            {
                // Side windows are spread evenly along z. With count 2 and depth .66 the step is
                // .22, giving z = ±.11.
                float z = (i - (count - 1) * .5f) * depth / (count + 1), x = side * (width * .5f + .015f);
                // A real recess and white sash: without a visible opening, dark
                // quads read as black molding or detached stickers.
                b.Box(new Vector3(x, y, z), new Vector3(.027f, .15f, .13f), dark, 5f);
                b.Box(new Vector3(x + side * .018f, y, z), new Vector3(.015f, .15f, .009f), CampaignTrim);
                b.Box(new Vector3(x + side * .018f, y, z), new Vector3(.015f, .01f, .13f), CampaignTrim);
            }
            for (int i = 0; i < count + 1; i++)
            {
                // The -z face gets one more window than each side, spaced width / (count + 2).
                // With count 2 and width 1 that is x = −.25, 0, .25.
                float x = (i - count * .5f) * width / (count + 2);
                // A real little window cut: sill, dark reveal and white muntin.
                b.Box(new Vector3(x, y, -depth * .5f - .018f), new Vector3(.17f, .19f, .025f), wall * .7f);
                b.Box(new Vector3(x, y, -depth * .5f - .035f), new Vector3(.13f, .15f, .018f), dark, 5f);
                b.Box(new Vector3(x, y, -depth * .5f - .048f), new Vector3(.011f, .15f, .008f), Kit.trim, 0f);
            }
        }
        static void CampaignTree(Builder b, Model m)
        {
            if (PalmType(m.id)) { Palm(b, m.id); return; }
            b.PreserveUnitHeight = true;
            // The trunk radius follows width but stays within [.008, .023]. A width of .6 gives
            // .015.
            float width = Width(m), radius = Mathf.Clamp(width * .025f, .008f, .023f);
            b.Beam(Vector3.zero, new Vector3(.012f, .61f, 0), radius, wood, 2, 8);
            for (int i = 0; i < 5; i++)
            {
                // Steps of 2.4 radians keep the five branches from lining up. Their heights cycle
                // through three levels by i % 3.
                float a = i * 2.4f, r = width * (width < .4f ? .14f : .21f);
                var t = new Vector3(Mathf.Cos(a) * r, .53f + i % 3 * .065f, Mathf.Sin(a) * r);
                b.Beam(Vector3.up * .32f, t, radius * .42f, wood, 2, 6);
            }
        }
        static void FrontWindow(Builder b, float x, float y, float z, float w = .15f, float h = .18f)
        {
            b.Box(new Vector3(x, y, z), new Vector3(w + .04f, h + .04f, .025f), stone);
            b.Box(new Vector3(x, y, z + .018f), new Vector3(w, h, .025f), dark, 5f);
            b.Box(new Vector3(x, y, z + .035f), new Vector3(.011f, h, .009f), CampaignTrim);
            b.Box(new Vector3(x, y, z + .036f), new Vector3(w, .011f, .009f), CampaignTrim);
            b.Box(new Vector3(x, y - h * .5f - .025f, z + .035f), new Vector3(w + .055f, .025f, .06f), stone);
        }
        static void FrontDoor(Builder b, float x, float bottom, float z, float w = .2f, float h = .36f)
        {
            b.Box(new Vector3(x, bottom + h * .5f, z), new Vector3(w + .06f, h + .045f, .035f), stone);
            b.Box(new Vector3(x, bottom + h * .5f, z + .025f), new Vector3(w, h, .035f), CampaignTrim, 2f);
            for (int j = -1; j <= 1; j++) b.Box(new Vector3(x + j * w * .23f, bottom + h * .5f, z + .046f), new Vector3(.008f, h * .94f, .006f), wood, 2f);
            b.Sphere(new Vector3(x + w * .3f, bottom + h * .45f, z + .055f), Vector3.one * .009f, new Color(.51f, .4f, .17f), 3, 6, 3f);
            b.Box(new Vector3(x, bottom - .012f, z + .05f), new Vector3(w + .1f, .035f, .13f), stone);
        }
        static void Cottage(Builder b, int id, float width, float depth, bool two = false, bool thatch = false)
        {
            // With CountryIndex 2 the pale roof colour overrides thatch.
            bool english = CountryIndex == 2;
            var wallColour = id == 340 || id == 337 ? new Color(.62f, .38f, .2f) : wall;
            float height = two ? .76f : .64f;
            b.Box(new Vector3(0, height * .5f, 0), new Vector3(width, height, depth), wallColour);
            b.Roof(width + .1f, depth + .12f, height, .98f, english ? new Color(.84f, .85f, .81f) : thatch ? new Color(.4f, .32f, .17f) : roof);
            SideWindows(b, width, depth, two ? .57f : .37f, 2);
            if (two) SideWindows(b, width, depth, .24f, 2);
            FrontDoor(b, 0, .025f, depth * .5f + .018f, .18f, two ? .33f : .38f);
            for (int side = -1; side <= 1; side += 2)
            {
                FrontWindow(b, side * width * .29f, two ? .24f : .36f, depth * .5f + .02f, .15f, .18f);
                if (two) FrontWindow(b, side * width * .29f, .58f, depth * .5f + .02f, .15f, .18f);
            }
            if (two) FrontWindow(b, 0, .58f, depth * .5f + .02f, .13f, .18f);
            if (id is 301 or 302 or 338 or 339)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    float x = side * (width * .5f + .025f);
                    for (int i = 0; i < 4; i++) b.Beam(new Vector3(x, .04f, (i - 1.5f) * depth / 3f), new Vector3(x, height, (i - 1.5f) * depth / 3f), .013f, wood);
                    b.Beam(new Vector3(x, height * .5f, -depth * .5f), new Vector3(x, height * .5f, depth * .5f), .014f, wood);
                }
            }
            // This repeats the id test above. It adds the front-face timbers after the side ones.
            if (id is 301 or 302 or 338 or 339)
            {
                float z = depth * .5f + .013f;
                for (int side = -1; side <= 1; side += 2) { b.Beam(new Vector3(side * width * .45f, .03f, z), new Vector3(side * width * .45f, height, z), .014f, wood); b.Beam(new Vector3(side * width * .45f, .05f, z), new Vector3(side * width * .2f, height * .48f, z), .012f, wood); }
                b.Beam(new Vector3(-width * .48f, height * .5f, z), new Vector3(width * .48f, height * .5f, z), .014f, wood);
            }
            // The chimney and its cap are left off thatched roofs. The cap at 1.085 covers the
            // chimney top at 1.08.
            if (!thatch) { b.Box(new Vector3(width * .26f, .94f, -depth * .15f), new Vector3(.12f, .28f, .14f), stone); b.Box(new Vector3(width * .26f, 1.085f, -depth * .15f), new Vector3(.15f, .035f, .17f), roof); }
        }
        static void CampaignBuilding(Builder b, Model m)
        {
            // Width is clamped to [.65, 3.1] before any building uses it. Specific ids are tested
            // first, and the steep and thatch defaults apply only to what remains.
            int id = m.id; float width = Mathf.Clamp(Width(m), .65f, 3.1f);
            if (id >= 464 && id <= 467) { Pagoda(b, id, width); return; }
            if (id is 425 or 426 or 427 or 428 or 508) { Huts(b, id, width); return; }
            if (id is 370 or 371) { Temple(b, width, id == 370 ? 7 : 9); return; }
            if (id == 372)
            {
                for (int side = -1; side <= 1; side += 2) { b.Cylinder(new Vector3(side * .23f, .44f, 0), .065f, .74f, stone, 14, default, 2); b.Box(new Vector3(side * .23f, .1f, 0), new Vector3(.18f, .17f, .21f), wall); }
                b.Box(new Vector3(0, .88f, 0), new Vector3(.72f, .16f, .3f), roof);
                return;
            }
            if (id is 300 or 336 or 343 or 384) { Castle(b, width); return; }
            if (id is 342 or 344 or 380 or 381 or 382 or 383 or 501)
            {
                Church(b, id is 342 or 344 or 381 ? 262 : 260);
                FrontDoor(b, 0, .02f, .2f, .17f, .3f);
                for (int side = -1; side <= 1; side += 2) FrontWindow(b, side * .22f, .3f, .2f, .1f, .14f);
                return;
            }
            if (id == 345) { b.Cylinder(Vector3.up * .39f, .43f, .75f, wall, 8); b.Cone(Vector3.up * .88f, .52f, .25f, .04f, CountryIndex == 2 ? Color.gray : roof, 8); FrontDoor(b, 0, .02f, .43f, .17f, .38f); return; }
            bool steep = id is 297 or 298 or 299 or 302 or 304 or 337 or 338 or 339 or 340 or 502;
            bool thatch = id is 303 or 305 or 385 or 386 or 387 or 507;
            if (id is 504 or 500 or 506) { Cottage(b, id, width, .61f); b.Box(new Vector3(0, .58f, .49f), new Vector3(width + .09f, .06f, .48f), roof); for (int k = 0; k < 5; k++) b.Cylinder(new Vector3((k - 2) * width * .22f, .28f, .68f), .014f, .56f, wood, 7, default, 2); return; }
            // Recording b.Count before each cottage lets Move shift only the parts added since.
            // With width 1 each half is .52 wide and centred at ±.25, so the halves overlap by .02
            // in the middle and leave no gap.
            if (id is 505 or 341) { int s = b.Count; Cottage(b, id, width * .52f, .65f, false, thatch); b.Move(s, Vector3.left * width * .25f); s = b.Count; Cottage(b, id, width * .52f, .65f, false, thatch); b.Move(s, Vector3.right * width * .25f); return; }
            Cottage(b, id, width, .66f, steep, thatch);
        }
        static void Castle(Builder b, float w)
        {
            var sand = CountryIndex == 2 ? new Color(.47f, .29f, .2f) : stone;
            b.Box(new Vector3(0, .33f, 0), new Vector3(w, .65f, .64f), sand);
            for (int side = -1; side <= 1; side += 2)
            {
                // The end blocks rise to .94, above the .65 body, and their merlons at .99 sit on
                // top.
                b.Box(new Vector3(side * w * .42f, .48f, .02f), new Vector3(w * .23f, .94f, .78f), sand);
                for (int i = -1; i <= 1; i++) b.Box(new Vector3(side * w * .42f + i * w * .085f, .99f, .02f), new Vector3(w * .045f, .11f, .8f), sand);
                for (int j = 0; j < 3; j++) FrontWindow(b, side * w * .42f, .22f + j * .25f, .425f, w * .07f, .12f);
            }
            SideWindows(b, w, .65f, .42f, 3);
            FrontDoor(b, 0, .015f, .34f, .17f, .36f);
            // Nine merlons run from −.4w to .4w just above the body top.
            for (int i = -4; i <= 4; i++) b.Box(new Vector3(i * w * .1f, .7f, 0), new Vector3(w * .055f, .13f, .65f), sand);
        }
        static void Temple(Builder b, float w, int columns)
        {
            b.Box(new Vector3(0, .06f, 0), new Vector3(w + .15f, .12f, .85f), stone);
            for (int i = 0; i < columns; i++) for (int side = -1; side <= 1; side += 2)
            {
                // Columns are spaced w / columns apart and centred. With w = 1 and 7 columns, the
                // outer ones sit at about ±.43.
                float x = (i - (columns - 1) * .5f) * w / columns;
                b.Cylinder(new Vector3(x, .44f, side * .29f), .045f, .68f, wall, 12, default, 7);
                b.Box(new Vector3(x, .8f, side * .29f), new Vector3(.14f, .07f, .14f), stone);
            }
            b.Box(new Vector3(0, .85f, 0), new Vector3(w + .13f, .1f, .83f), wall); b.Roof(w + .2f, .9f, .9f, 1.1f, stone);
        }
        static void Huts(Builder b, int id, float w)
        {
            int n = id == 426 ? 3 : 1;
            for (int i = 0; i < n; i++)
            {
                // Only 426 repeats, as three narrower huts spread across the width. The other ids
                // build one hut.
                float x = (i - (n - 1) * .5f) * w / n, r = id == 428 ? w * .48f : id == 426 ? w * .2f : w * .45f;
                float stilt = id == 425 ? .3f : 0;
                // Only 425 stands on stilts. Its platform and the raised hut both use the .3 stilt
                // height.
                if (id == 425) for (int side = -1; side <= 1; side += 2) for (int j = -1; j <= 1; j++) b.Cylinder(new Vector3(side * r * .7f, .15f, j * .15f), .025f, .3f, wood, 7, default, 2);
                if (id == 425) b.Box(new Vector3(0, .32f, 0), new Vector3(r * 2.3f, .08f, .85f), wood);
                b.Cylinder(new Vector3(x, stilt + .28f, 0), r, .55f, wall, 18, default);
                b.Cone(new Vector3(x, stilt + .72f, 0), r * 1.2f, .4f, .02f, new Color(.44f, .34f, .17f), 20);
                FrontDoor(b, x, stilt + .02f, r + .01f, .18f, .37f);
                // At x = .58r the round wall lies at z = r·sqrt(1 − .58²) ≈ .815r, so windows at
                // .83r sit just proud of the curve.
                for (int side = -1; side <= 1; side += 2) FrontWindow(b, x + side * r * .58f, stilt + .36f, r * .83f, .12f, .14f);
            }
        }
        static void PagodaRoof(Builder b, float w, float d, float y, float rise)
        {
            var tile = new Color(.27f, .26f, .22f); b.Roof(w, d, y, y + rise, tile);
            // Angled beams at the four corners rise .06 from .33w to .54w beyond the roof edge.
            for (int side = -1; side <= 1; side += 2) for (int end = -1; end <= 1; end += 2)
                    b.Beam(new Vector3(side * w * .33f, y, end * d * .5f), new Vector3(side * w * .54f, y + .06f, end * d * .5f), .017f, tile, 1, 6);
        }
        static void Pagoda(Builder b, int id, float w)
        {
            // 467 is built as two posts under one roof and skips the stage loop.
            if (id == 467)
            {
                for (int side = -1; side <= 1; side += 2) b.Cylinder(new Vector3(side * w * .3f, .38f, 0), .045f, .76f, wood, 10, default, 2);
                b.Box(new Vector3(0, .65f, 0), new Vector3(w * .84f, .1f, .35f), roof); PagodaRoof(b, w, .65f, .78f, .2f);
                return;
            }
            int stages = id == 464 ? 4 : id == 465 ? 3 : 2;
            b.Box(new Vector3(0, .12f, 0), new Vector3(w * .95f, .24f, .73f), stone);
            for (int s = 0; s < stages; s++)
            {
                // Stages climb in steps of .72 / stages and shrink 14% each. Four stages give y =
                // .22, .40, .58, .76 and sizes w, .86w, .72w, .58w.
                float y = .22f + s * .72f / stages, size = w * (1 - s * .14f);
                b.Box(new Vector3(0, y + .09f, 0), new Vector3(size * .75f, .18f, .48f), wall);
                SideWindows(b, size * .75f, .48f, y + .1f, 3);
                for (int j = -1; j <= 1; j++) FrontWindow(b, j * size * .24f, y + .1f, .26f, .1f, .1f);
                b.Box(new Vector3(0, y + .02f, 0), new Vector3(size * .8f, .035f, .53f), CampaignTrim);
                PagodaRoof(b, size, .7f, y + .18f, .12f);
            }
            FrontDoor(b, 0, .02f, .38f, .2f, .2f);
        }
        static void Windmill(Builder b)
        {
            // Each leg pair leans in from ±.2 at the ground to ±.06 at the hub height.
            for (int side = -1; side <= 1; side += 2) { b.Beam(new Vector3(side * .2f, 0, -.12f), new Vector3(side * .06f, .83f, 0), .012f, wood, 0, 6); b.Beam(new Vector3(side * .2f, 0, .12f), new Vector3(side * .06f, .83f, 0), .012f, wood, 0, 6); }
            for (int i = 0; i < 5; i++) b.Box(new Vector3(0, i * .16f, 0), new Vector3(.38f - i * .04f, .012f, .25f), wood);
            // Twelve arms at π/6 (30°) steps radiate from the hub at height .83.
            for (int a = 0; a < 12; a++) { float angle = a * Mathf.PI / 6f; b.Beam(new Vector3(0, .83f, -.02f), new Vector3(Mathf.Sin(angle) * .22f, .83f + Mathf.Cos(angle) * .22f, -.02f), .016f, stone, 7, 6); }
            b.Cylinder(new Vector3(0, .83f, -.03f), .05f, .05f, dark, 10, Quaternion.Euler(90, 0, 0), 7);
        }
    }
}
