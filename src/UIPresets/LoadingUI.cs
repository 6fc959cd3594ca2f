/*
 * Builds the animated loading screen as a chain of stages inside one stretched background panel
 * that fades in. A logo image fades in and then closes itself, and its close handler starts the
 * title stage. The title stage slides three title sprites into place, plays a sound, may add a
 * progress pie, and adds two small logos. The shared LoadInfo feeds progress to the pie and has
 * its quite flag toggled as stages begin and end, and the static can_close flag is raised once the
 * title sequence has played.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using STMG.Drawing;
using STMG.UI;
using STMG.UI.Control;
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.GameData;
using System;

namespace Sweet_Transit.UIPresets
{
    public static class LoadingUI
    {
        public static IControl Get(LoadInfo load_info)
        {
            var data = Data.GetGraphics(Data.loading_path);

            var back = new Panel(ContentRectangle.Stretched, data.GetPanelSprite("background")) { Opacity = 0 };
            var collection = new ControlCollection(ContentRectangle.Stretched);
            back.TransferContent(collection);

            GetGameIndent(data, collection, load_info);
            back.SetAnimation(AnimationPresets.Opacity(1, 1, Keyframe.EaseOut));

            back.SetCloseAnimation(AnimationPresets.Opacity(0, 0.5f, Keyframe.EaseIn));
            // Unloading on close means every sprite handed out by data is valid only while this
            // screen is open.
            back.OnClose += data.Unload;

            return back;
        }

        /// <summary>
        /// Intro variant that plays a video on a black panel and copies each frame into an image,
        /// then hands over to GetGameIndent when playback stops. It returns false, without adding
        /// anything to the collection, if the video cannot start.
        /// </summary>
        static bool GetT17Indent(Data data, ControlCollection collection, LoadInfo load_info)
        {
            var _back = new Panel(ContentRectangle.Stretched, data.GetPanelSprite("background"));
            _back.Color = Color.Black;

            // outro

            _back.SetCloseAnimation(AnimationPresets.Opacity(0, 0.2f));

            // load video

            var _service = new GameServiceContainer();
            // A separate ContentManager with its own service container, so that unloading it on
            // close releases only the video and not the game's main content.
            var _content = new ContentManager(_service);
            _content.RootDirectory = Main.main.Content.RootDirectory;

            var _video = _content.Load<Video>("pellatia_indent");

            var _player = new VideoPlayer();
            _player.Volume = Main.settings.volume_interface * Main.settings.volume * 0.5f;

            // If playback fails to start, the player and content manager are released and the
            // method returns before the panel is added.
            try
            {
                _player.Play(_video);
            }
            catch
            {
                _player.Dispose();
                _content.Unload();
                _content.Dispose();
                Main.main.GraphicsDevice.Flush();
                return false;
            }

            // video image

            var _texture = _back.Graphics.Atlas.Texture_safe;
            var _data = new TextureData(_texture);
            var _image = new Image(new ContentRectangle(0, 0, _texture.Width, _texture.Height), new STMG.Drawing.Sprite.SimpleSprite(_data));

            _image.horizontal_alignment = HorizontalAlignment.center;
            _image.vertical_alignment = VerticalAlignment.center;

            _image.ZoomFit(Main.window.GWidth * 0.85f, Main.window.GHeight * 0.85f);

            _back.TransferContent(_image);

            // interaction

            _back.OnUpdate += () =>
            {
                // Once the player is no longer playing, the next stage is built in the collection,
                // and MoveToTop keeps the video panel drawn above it while it fades out. The
                // handler is cleared so that this branch runs only once.
                if (_player.State != MediaState.Playing)
                {
                    _player.Stop();

                    GetGameIndent(data, collection, load_info);
                    collection.MoveToTop(_back);

                    _back.OnUpdate.Clear();
                    _back.CloseWithAnimation(true);
                }
                else
                {
                    Texture2D _frame_texture = null;

                    // If reading the frame throws, this update is skipped and the image keeps
                    // showing its previous frame.
                    try
                    {
                        _frame_texture = _player.GetTexture();
                    }
                    catch
                    {
                        return;
                    }

                    if (_frame_texture != _texture)
                        _texture.Dispose();

                    _texture = _frame_texture;

                    _data = new TextureData(_texture);
                    _image.Size_local = new Vector2(_texture.Width, _texture.Height);
                    _image.ZoomFit(Main.window.GWidth * 0.85f, Main.window.GHeight * 0.85f);

                    _image.Graphics = new STMG.Drawing.Sprite.SimpleSprite(_data);
                }
            };

            // Releases the player, the video, the last frame texture and the content manager, then
            // clears the handler so the release happens once.
            _back.OnClose += () =>
            {
                _player.Dispose();
                _video.Dispose();
                _texture.Dispose();
                _content.Unload();
                _content.Dispose();

                _back.OnClose.Clear();
            };

            collection.Transfer(_back);
            return true;
        }

        static void GetGameIndent(Data data, ControlCollection collection, LoadInfo load_info)
        {
            GetT17(data, collection, load_info);
        }

        /// <summary>
        /// Logo stage: one centred image that fades in, then closes itself, and whose close handler
        /// starts the title stage.
        /// </summary>
        static void GetT17(Data data, ControlCollection collection, LoadInfo load_info)
        {
            var _t17 = new Image(data.GetPanelSprite("t17"));
            _t17.horizontal_alignment = HorizontalAlignment.center;
            _t17.vertical_alignment = VerticalAlignment.center;

            _t17.Opacity = 0;

            collection.Transfer(_t17);

            // Refits on every update to 75% of the back buffer height, so the logo follows changes
            // to the window size.
            _t17.OnUpdate += () =>
            {
                _t17.ZoomFitHeight(Main.graphics.PreferredBackBufferHeight * 0.75f);
            };

            var anim = AnimationPresets.Opacity(1, 0.5f, Keyframe.EaseIn);
            _t17.SetAnimation(anim);

            anim = AnimationPresets.Opacity(1, 2, Keyframe.EaseIn);
            anim.Keyframes[0].AddKeyframe(new Keyframe(0f, Keyframe.EaseIn), 0.5f);
            _t17.SetCloseAnimation(anim);

            // Runs when the entrance animation ends. Clearing the handler first keeps it from
            // firing again when the close animation ends, and CloseWithAnimation then starts the
            // fade out.
            _t17.OnAnimationEnd += () =>
            {
                load_info.quite = false;

                _t17.OnAnimationEnd.Clear();
                _t17.CloseWithAnimation(true);
            };

            // Chains to the title stage only after the logo has fully closed, so the title appears
            // once the logo is gone.
            _t17.OnClose += () =>
            {
                load_info.quite = true;
                GetName(data, collection, load_info);
            };
        }

        static void GetName(Data data, ControlCollection collection, LoadInfo load_info)
        {
            // sweet transit

            var _total = new ControlCollection(ContentRectangle.Zero);
            _total.horizontal_alignment = HorizontalAlignment.center;
            _total.vertical_alignment = VerticalAlignment.center;

            collection.Transfer(_total);

            var _sweet = new Image(data.GetPanelSprite("sweet"));
            _sweet.horizontal_alignment = HorizontalAlignment.center;
            _sweet.vertical_alignment = VerticalAlignment.center;

            // Start positions for the slide-in: sweet sits 500 to the left, transit 500 to the
            // right, and the frame 200 above at double zoom. Their animations bring each one to
            // offset zero.
            _sweet.Location_local = new Vector2(-500, 0);
            _sweet.Opacity = 0;

            _total.Transfer(_sweet);

            var _transit = new Image(data.GetPanelSprite("transit"));
            _transit.horizontal_alignment = HorizontalAlignment.center;
            _transit.vertical_alignment = VerticalAlignment.center;

            _transit.Location_local = new Vector2(500, 0);
            _transit.Opacity = 0;

            _total.Transfer(_transit);

            var _frame = new Image(data.GetPanelSprite("frame"));
            _frame.horizontal_alignment = HorizontalAlignment.center;
            _frame.vertical_alignment = VerticalAlignment.center;

            _frame.Location_local = new Vector2(0, -200);
            _frame.Zoom_local = 2;
            _frame.Opacity = 0;

            _total.Transfer(_frame);

            // animations

            var anim = AnimationPresets.Opacity(1, 0.25f, Keyframe.EaseIn);
            // Staggered starts of 0.5, 0.75 and 1 make the parts arrive one after another: sweet,
            // then transit, then the frame, which also zooms from 2 down to 1.
            anim.SetOffsetInSeconds(0.5f);
            anim.Add(AnimationPresets.Location(Vector2.Zero, 0.25f, Keyframe.EaseIn));
            _sweet.SetAnimation(anim);

            anim = AnimationPresets.Opacity(1, 0.25f, Keyframe.EaseIn);
            anim.Add(AnimationPresets.Location(Vector2.Zero, 0.25f, Keyframe.EaseIn));
            anim.SetOffsetInSeconds(0.75f);
            _transit.SetAnimation(anim);

            anim = AnimationPresets.Opacity(1, 0.25f, Keyframe.EaseIn);
            anim.Add(AnimationPresets.Location(Vector2.Zero, 0.25f, Keyframe.EaseIn));
            anim.Add(AnimationPresets.Zoom(1, 0.25f, Keyframe.EaseIn));
            anim.SetOffsetInSeconds(1);
            _frame.SetAnimation(anim);

            // After the frame lands, can_close is raised at once when fast_start is set. Otherwise
            // a second opacity animation to 1 runs on the already opaque frame, acting as a hold,
            // and can_close is set when that animation ends.
            _frame.OnAnimationEnd += () =>
            {
                load_info.quite = false;
                _frame.OnAnimationEnd.Clear();

                if (Main.settings.fast_start)
                {
                    can_close = true;
                    return;
                }

                _frame.SetAnimation(AnimationPresets.Opacity(1, 2));
                _frame.OnAnimationEnd += () => can_close = true;
            };

            _total.SetCloseAnimation(AnimationPresets.Zoom(0, 0.45f, Keyframe.EaseIn));

            data.Sounds[0].PlayUI();

            // The progress pie is added only while progress is still below 0.9 when the title
            // stage starts.
            if (load_info.Progress < 0.9f)
                GetIndicator(data.GetPanelSprite("loading_back"), data.GetPanelSprite("loading_front"), collection, load_info);

            GetLogos(data, collection);
        }

        /// <summary>
        /// Raised only by the title stage, once its animation has finished and, unless fast_start
        /// is set, the extra hold has also finished.
        /// </summary>
        public static bool can_close = false;

        /// <summary>
        /// Builds a bottom-centred panel holding a pie whose progress is copied from load_info on
        /// every update. The panel starts transparent at half zoom, then grows and fades in after
        /// an offset of 1.25, and it shrinks and fades out when closed. With a null collection the
        /// panel is only returned, so the caller must place it.
        /// </summary>
        public static IControl GetIndicator(SpriteDirectional sprite_back, SpriteDirectional sprite_front, ControlCollection collection, LoadInfo load_info)
        {
            var _back = new Panel(sprite_back);
            _back.horizontal_alignment = HorizontalAlignment.center;
            _back.vertical_alignment = VerticalAlignment.bottom;

            _back.Margin_local = new STVisual.Utility.FloatSpace(64);
            _back.Opacity = 0;
            _back.Zoom_local = 0.5f;

            if (collection != null)
                collection.Transfer(_back);

            UIPie _indicator = new UIPie(sprite_front);
            _indicator.horizontal_alignment = HorizontalAlignment.center;
            _indicator.vertical_alignment = VerticalAlignment.center;
            _back.TransferContent(_indicator);

            _indicator.OnUpdate += () =>
            {
                _indicator.Progress = load_info.Progress;
            };

            var anim = AnimationPresets.Opacity(1, 0.5f, Keyframe.EaseOut);
            anim.Add(AnimationPresets.Zoom(1, 0.5f, Keyframe.EaseOut));
            anim.SetOffsetInSeconds(1.25f);
            _back.SetAnimation(anim);

            anim = AnimationPresets.Zoom(0, 0.7f, Keyframe.EaseIn);
            anim.Add(AnimationPresets.Opacity(0, 0.5f, Keyframe.EaseIn));
            _back.SetCloseAnimation(anim);

            return _back;
        }

        public static void GetLogos(Data data, ControlCollection collection)
        {
            // define grid
            int rows = 5;
            int columns = 3;

            // Five rows and three columns are sized relatively, except rows 1 and 2, fixed at 71
            // and 64, and columns 1 to 3, fixed at 277. The two small logos go into cells 1,1 and
            // 3,1 and fade in over 0.2.
            var _grid = new Grid(ContentRectangle.Stretched, rows, columns, SizeType.size_relative);
            collection.Transfer(_grid);

            _grid.SetRow(1, SizeType.size_absolute, 71);
            _grid.SetRow(2, SizeType.size_absolute, 64);

            var _width = 277;

            _grid.SetColumn(1, SizeType.size_absolute, _width);
            _grid.SetColumn(2, SizeType.size_absolute, _width);
            _grid.SetColumn(3, SizeType.size_absolute, _width);

            var _corsair = new Image(data.GetPanelSprite("corsair_small"));
            _corsair.horizontal_alignment = HorizontalAlignment.center;
            _corsair.vertical_alignment = VerticalAlignment.center;

            _corsair.Opacity = 0;

            _grid.Transfer(_corsair, 1, 1, 1, 1);

            var _pellatia = new Image(data.GetPanelSprite("t17_small"));
            _pellatia.horizontal_alignment = HorizontalAlignment.center;
            _pellatia.vertical_alignment = VerticalAlignment.center;

            _pellatia.Opacity = 0;

            _grid.Transfer(_pellatia, 3, 1, 1, 1);

            _corsair.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
            _pellatia.SetAnimation(AnimationPresets.Opacity(1, 0.2f));
        }
    }
}
