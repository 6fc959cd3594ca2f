/*
 * Builds and drives a score bar for a challenge run. The bar is a 1200 by 100 panel holding a gold
 * score label, a track that fills toward the largest star threshold, a progress indicator and one
 * star marker per threshold. The constructor stores the thresholds and then builds the parts,
 * creating the main collection first because every later part is transferred into it. SetProgress
 * is then called again and again with a running score. Each call pulses the score label, lights
 * any newly reached star once, stretches the scale when the score passes the last threshold, and
 * resizes the fill.
 */
using STMG.UI.Control;
using STMG.UI;
using Microsoft.Xna.Framework;
using Sweet_Transit.GameData;

namespace Sweet_Transit.UIPresets.Challenge;

public class ChallengeBar
{
    public IControl Main_control
    {
        get { return main_collection; }
    }
    public float Frame_time
    {
        get { return Main.ui.Frame_time; }
    }
    /// <summary>
    /// Star_1 to Star_3 read indexes 0 to 2, so reading them needs at least three thresholds.
    /// </summary>
    public int Star_1
    {
        get { return stars[0].amount; }
    }
    public int Star_2
    {
        get { return stars[1].amount; }
    }
    public int Star_3
    {
        get { return stars[2].amount; }
    }

    /// <summary>
    /// Width is the pixel length of the bar and the scale that every threshold and the fill are
    /// mapped onto.
    /// </summary>
    const int Width = 1200;
    const int Height = 100;

    ControlCollection main_collection;
    LoadInfo load_info;
    Label score;
    Panel progress;
    /// <summary>
    /// last is the score from the previous SetProgress call; max is the score at the right end of
    /// the bar, starting as the last threshold and growing when the score passes it.
    /// </summary>
    int last, max;

    Star[] stars;
    /// <summary>
    /// One per threshold: control is the marker holding the images and label, star is the unlit
    /// image and is set to null once lit, and amount is the threshold score.
    /// </summary>
    struct Star
    {
        public IControl control;
        public Image shadow;
        public Image star;
        public int amount;
    }

    /// <summary>
    /// Thresholds must be non-empty and ascending: max takes the last element, and SetProgress
    /// stops at the first threshold not yet reached.
    /// </summary>
    public ChallengeBar(int[] stars)
    {
        max = stars[stars.Length - 1];
        this.stars = new Star[stars.Length];

        for (int i = 0; i < stars.Length; i++)
        {
            this.stars[i].amount = stars[i];
        }

        GetMainControl();
        GetScore();
        GetBar();
        GetStars();
    }
    /// <summary>
    /// amount is the running score; completed is the 0 to 1 fraction passed to the indicator.
    /// </summary>
    public void SetProgress(int amount, float completed)
    {
        // The pulse grows with the gain since the previous call: from 10 to 12 only the 1.3 branch
        // matches, while from 10 to 14 the label jumps to 1.7. The smaller pulses apply only while
        // the label is below that zoom, so a larger running pulse is not cut short.
        if (amount > last + 3)
        {
            score.Zoom_local = 1.7f;
        }
        else if (amount > last + 2 && score.Zoom < 1.5f)
        {
            score.Zoom_local = 1.5f;
        }
        else if (amount > last && score.Zoom < 1.3f)
        {
            score.Zoom_local = 1.3f;
        }

        // Any pulse set above animates back to 1 over 0.3.
        if (score.Zoom_local > 1)
        {
            score.SetAnimation(AnimationPresets.Zoom(1, 0.3f));
        }

        // Because thresholds ascend, the loop can break at the first unreached one; the null star
        // check makes each star light only once, even though reached stars are revisited on every
        // call.
        for (int i = 0; i < stars.Length; i++)
        {
            if (amount < stars[i].amount)
            {
                break;
            }

            if (stars[i].star != null)
            {
                stars[i].star.Zoom_local = 1.2f;
                stars[i].star.SetAnimation(AnimationPresets.Zoom(1, 0.5f));

                // Only the first three stars have lit graphics; later ones keep their image but
                // are still resized and given the lit shadow.
                if (i == 0)
                {
                    stars[i].star.Graphics = GraphicsCollection.Challenge_star_1;
                }
                else if (i == 1)
                {
                    stars[i].star.Graphics = GraphicsCollection.Challenge_star_2;
                }
                else if (i == 2)
                {
                    stars[i].star.Graphics = GraphicsCollection.Challenge_star_3;
                }

                // The size follows the new texture, then the reference is dropped to mark the star
                // as lit.
                stars[i].star.Size_local = new Vector2(stars[i].star.Graphics.Width, stars[i].star.Graphics.Height);
                stars[i].star = null;

                stars[i].shadow.Graphics = GraphicsCollection.Challenge_star_shadow;
                stars[i].shadow.Size_local = new Vector2(stars[i].shadow.Graphics.Width, stars[i].shadow.Graphics.Height);
            }
        }

        // Past the last threshold the scale stretches so the fill still fits: with thresholds 100,
        // 200, 400 and a score of 500, the markers move to 240, 480 and 960 px.
        if (amount > max)
        {
            max = amount;
            for (int i = 0; i < stars.Length; i++)
            {
                stars[i].control.Location_local = new Vector2((float)stars[i].amount / max * Width, 0);
            }
        }

        load_info.SetProgressDone(completed);
        // Fill width is the score's share of max: with max 400 and score 100 it is 300 px. Zoom
        // stays below 1 until the width reaches the fill texture's own width.
        progress.Size_local = new Vector2((float)Width / max * amount, 30);
        progress.Zoom_local = MathHelper.Min(1f / progress.Graphics.Width * progress.Size_local.X, 1);

        score.Text = amount.CleanNumber();
        last = amount;
    }

    void GetMainControl()
    {
        // Starts at zoom 0 and grows to 1 over 0.2 when shown, shrinking back on close.
        main_collection = new ControlCollection(new ContentRectangle(0, 0, Width, Height, 1))
        {
            horizontal_alignment = HorizontalAlignment.Center,
            vertical_alignment = VerticalAlignment.Bottom,
            Zoom_local = 0
        };

        main_collection.SetAnimation(AnimationPresets.Zoom(1, 0.2f));
        main_collection.SetCloseAnimation(AnimationPresets.Zoom(0, 0.2f));
    }
    void GetStars()
    {
        for (int i = 0; i < stars.Length; i++)
        {
            AddStar(i);
        }
    }
    /// <summary>
    /// Each marker sits at threshold / max of the width: thresholds 100, 200, 400 put them at 300,
    /// 600 and 1200 px. Shadow and star share a y offset of -70, and the gold threshold label sits
    /// at -120.
    /// </summary>
    void AddStar(int id)
    {
        ControlCollection collection = new ControlCollection(ContentRectangle.Zero);
        collection.Location_local = new Vector2((float)stars[id].amount / max * Width, 0);
        collection.vertical_alignment = VerticalAlignment.Middle;
        stars[id].control = collection;
        main_collection.Transfer(collection);

        // Ids other than 1 and 2 keep the first star's unlit graphic.
        var graphic = GraphicsCollection.Challenge_star_1_off;
        if (id == 1)
        {
            graphic = GraphicsCollection.Challenge_star_2_off;
        }
        else if (id == 2)
        {
            graphic = GraphicsCollection.Challenge_star_3_off;
        }

        Image shadow = new Image(GraphicsCollection.Challenge_star_shadow_off);
        shadow.horizontal_alignment = HorizontalAlignment.Center;
        shadow.vertical_alignment = VerticalAlignment.Middle;
        shadow.Location_local = new Vector2(0, -70);
        collection.Transfer(shadow);
        stars[id].shadow = shadow;

        Image star = new Image(graphic);
        star.horizontal_alignment = HorizontalAlignment.Center;
        star.vertical_alignment = VerticalAlignment.Middle;
        star.Location_local = new Vector2(0, -70);
        collection.Transfer(star);
        stars[id].star = star;

        Label label = LabelPresets.GetDefaultBoldCenter(stars[id].amount.CleanNumber(), 18f);
        label.Color = LabelPresets.Color_gold;
        label.Location_local = new Vector2(0, -120);
        collection.Transfer(label);
    }
    void GetBar()
    {
        // The background fills the bar's width at 30 px tall. The fill is its child and starts
        // with zero width and zoom, so nothing shows before the first SetProgress.
        Panel back = new Panel(new ContentRectangle(0, 0, 0, 30, 1), GraphicsCollection.Panel_challenge_bar);
        back.use_multi_texture = true;
        back.horizontal_alignment = HorizontalAlignment.Fill;
        back.vertical_alignment = VerticalAlignment.Middle;
        main_collection.Transfer(back);

        progress = new Panel(new ContentRectangle(0, 0, 0, 30, 1), GraphicsCollection.Panel_challenge_fill);
        progress.vertical_alignment = VerticalAlignment.Middle;
        progress.Color = LabelPresets.Color_gold;
        progress.Zoom_local = 0;
        back.TransferContent(progress);

        // The indicator reads its progress from load_info, which SetProgress updates; its
        // animation is cleared and it is placed 700 px along.
        load_info = new LoadInfo();
        load_info.PrepareProgress(1f, 1);
        IControl indicator = LoadingUI.GetIndicator(GraphicsCollection.Loading_back, GraphicsCollection.Loading_front, main_collection, load_info);

        indicator.ClearAnimation();
        indicator.vertical_alignment = VerticalAlignment.Middle;
        indicator.Location_local = new Vector2(700, 0);
    }
    void GetScore()
    {
        Image highlight = new Image(GraphicsCollection.Challenge_shadow);
        highlight.horizontal_alignment = HorizontalAlignment.Center;
        highlight.vertical_alignment = VerticalAlignment.Middle;
        highlight.Location_local = new Vector2(0, 20);
        highlight.Zoom_local = 3f;
        main_collection.Transfer(highlight);

        Grid header_container = new Grid(new ContentRectangle(0, 60, Width, 80, 1), 1, 2);
        header_container.horizontal_alignment = HorizontalAlignment.Fill;
        header_container.vertical_alignment = VerticalAlignment.Top;
        main_collection.Transfer(header_container);

        // The header grid has two cells: the localized caption goes in the first and the score in
        // the second.
        Label set_label = LabelPresets.GetDefaultCenter(Main.data.Localization.GetGeneral("score"));
        set_label.Color = LabelPresets.Color_gold;
        header_container.Transfer(set_label, 0, 0);

        // The score uses its own bold font at size 30, loaded here and disposed when the score
        // label closes.
        STMG.Drawing.FreeType.FreeFontSystem font = new STMG.Drawing.FreeType.FreeFontSystem(Main.data.FreeFonts["free_font_default_bold"].File, 30);
        font.Load(Main.graphics.GraphicsDevice, 256);

        score = LabelPresets.GetDefaultBoldCenter("0");
        score.Color = LabelPresets.Color_gold;
        score.Font = font;
        score.OnClose += font.Dispose;
        header_container.Transfer(score, 0, 1);
    }
}
