/*
 * Extension helpers for rail pieces: moving wheels and positions along a rail and across connected
 * rails, drawing signal-segment, reservation and signal-direction overlays, and deciding whether a
 * rail may be destroyed. Movement uses a point measured from the rail's start (0) to
 * Total_distance. Overshoot past either end is handed to the connection at that end, and at a dead
 * end the move is undone. The segment and reservation overlays share the colour helpers and the
 * Cross/Diagonal frame helpers, and return early when the HUD is hidden or the camera is not the
 * world camera.
 */
using Sweet_Transit.CustomGraphics;
using Sweet_Transit.CustomGraphics.Drawing;
using Sweet_Transit.GameData;
using Sweet_Transit.World.TrainData;
using Sweet_Transit.World.User;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using STMG.Drawing;
using static Sweet_Transit.World.Build.BuildData;

namespace Sweet_Transit.World;

public static class RailsUtility
{
    /// <summary>
    /// Moves a wheel by distance toward the start when its target is Start, otherwise toward the
    /// end, and sets its world position from the fraction point / Total_distance.
    /// </summary>
    public static void GetRailPosition(this IRailsUser user, WagonWheel connection, float distance)
    {
        if (connection.target.Start)
        {
            connection.point -= distance;
            // Overshoot below 0: point 0.3 moved by 1 gives -0.7, and 0.7 is carried onto the rail
            // joined at the start.
            if (connection.point < 0)
            {
                // train entered to another segmant
                if (user.Connection_start.Connections != null)
                {
                    connection.point *= -1;
                    user.Connection_start.GetRailPosition(connection, connection.point);
                }
                else
                { // end of tracks
                    // The whole move is undone so the wheel stays where it was, and its train, if
                    // the wheel has a wagon, is forced to stop.
                    connection.point += distance;
                    connection.wagon?.parent.Navigation.ForceStop();
                }
            }
            else
            {
                // Point 5 on a rail of length 10 gives fraction 0.5.
                connection.position = user.GetRailPosition(connection.point / user.Total_distance);
            }
        }
        else
        {
            connection.point += distance;
            // A point exactly at Total_distance still stays on this rail; past it, 10.4 on length
            // 10 leaves 0.4 to carry onto the rail joined at the end.
            if (connection.point > user.Total_distance)
            {
                if (user.Connection_end.Connections != null)
                {
                    connection.point -= user.Total_distance;
                    user.Connection_end.GetRailPosition(connection, connection.point);
                }
                else
                { // end of tracks
                    connection.point -= distance;
                    connection.wagon?.parent.Navigation.ForceStop();
                }
            }
            else
            {
                connection.position = user.GetRailPosition(connection.point / user.Total_distance);
            }
        }
    }

    /// <summary>
    /// Same walk as the wheel overload, but on a RailPosition and without computing a world
    /// position or stopping a train. It returns the position reached, which after recursion may lie
    /// on a later rail; target is only passed along.
    /// </summary>
    public static RailPosition GetRailPosition(this IRailsUser user, RailPosition pos, float distance, WagonWheel target)
    {
        if (pos.target.Start)
        {
            pos.point -= distance;
            if (pos.point < 0)
            {
                // train entered to another segmant
                if (user.Connection_start.Connections != null)
                {
                    pos.point *= -1;
                    return user.Connection_start.GetRailPosition(pos, pos.point, target);
                }
                // At a dead end the point goes back to its value before the move, and pos is
                // returned on this rail.
                pos.point += distance; // end of tracks
            }
        }
        else
        {
            pos.point += distance;
            if (pos.point > user.Total_distance)
            {
                if (user.Connection_end.Connections != null)
                {
                    pos.point -= user.Total_distance;
                    return user.Connection_end.GetRailPosition(pos, pos.point, target);
                }
                pos.point -= distance; // end of tracks
            }
        }

        return pos;
    }

    /// <summary>
    /// Refreshes the signal segment at both ends, since the drawing and destroy checks here read
    /// signal_segment from each end.
    /// </summary>
    public static void GetSignalSegment(this IRailsUser user)
    {
        user.Connection_start.GetSignalSegment();
        user.Connection_end.GetSignalSegment();
    }

    public static void DrawSignalSegmentsDebug(this IRailsUser user, Camera camera, DrawSpriteCollectionLayers layers)
    {
        if (Main.World.no_hud || camera != Main.World.camera) return;
        // A debug marker is drawn at each end on layer 22, tinted with that end's segment colour
        // at half alpha and scaled to ten times the zoom.
        Main.data.Panels["empty"].sprite.Draw(layers[22], 0, 0, camera.WorldToScreen(user.Connection_start.Position), GetSegmantColor(user.Connection_start.signal_segment) * 0.5f, camera.Zoom * 10f, 0);
        Main.data.Panels["empty"].sprite.Draw(layers[22], 0, 0, camera.WorldToScreen(user.Connection_end.Position), GetSegmantColor(user.Connection_end.signal_segment) * 0.5f, camera.Zoom * 10f, 0);
    }
    
    public static void DrawSignalSegments(this IRailsUser user, SpriteBase sprite, Camera camera, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 screen_position, float sort_offset = 0)
    {
        if (Main.World.no_hud || camera != Main.World.camera) return;
        // Bridges supply their own local variation in place of Variation.
        int variation = user is RailBridgeUser bru ? bru.Local_variation : user.Variation;

        // The rail is drawn in two halves when it has signals, or when its ends lie in different
        // segments and the rail under the mouse belongs to the start end's segment; otherwise one
        // frame is drawn in the start colour.
        if (user.Signals > 0 || (user.Connection_start.signal_segment.ID != user.Connection_end.signal_segment.ID && RailUnderMouse() != null && RailUnderMouse().signal_segment == user.Connection_start.signal_segment))
        {
            // Variations 2 to 4 use frames 1 and 2 directly; variation 1 goes to the diagonal
            // helper and any other value to the cross helper, both of which pick frames from
            // direction and camera rotation.
            if (variation >= 2 && variation <= 4)
            {
                sprite.Draw(layer, 1, user.Direction, screen_position, GetSegmantColor(user.Connection_start.signal_segment), camera.Zoom, ChunkDrawHelper.direction_sprite, 0);
                sprite.Draw(layer, 2, user.Direction, screen_position, GetSegmantColor(user.Connection_end.signal_segment), camera.Zoom, ChunkDrawHelper.direction_sprite, 0);
            }
            else if (variation == 1)
            {
                DrawSignalSegmentDiagonal(user, sprite, camera, layer, GetSegmantColor(user.Connection_start.signal_segment), GetSegmantColor(user.Connection_end.signal_segment), screen_position, sort_offset);
            }
            else
            {
                DrawSignalSegmentCross(user, sprite, camera, layer, GetSegmantColor(user.Connection_start.signal_segment), GetSegmantColor(user.Connection_end.signal_segment), screen_position, sort_offset);
            }
        }
        else
        {
            sprite.Draw(layer, 0, user.Direction, screen_position, GetSegmantColor(user.Connection_start.signal_segment), camera.Zoom, ChunkDrawHelper.direction_sprite, sort_offset);
        }
    }

    /// <summary>
    /// The connection under the mouse, or null when there is none.
    /// </summary>
    private static RailsConnection RailUnderMouse() => Main.World.mouse_connection;

    public static Color GetSegmantColor(TrainReservationWrap segment)
    {
        // Hovered segment: white when == holds and the IDs match, gray when == holds but the IDs
        // differ.
        if (RailUnderMouse() != null && RailUnderMouse().signal_segment == segment)
        {
            if (RailUnderMouse().signal_segment.ID != segment.ID)
            {
                return Color.Gray;
            }
            return Color.White;
        }

        // Not hovered: the segment's own colour, or white when the end has no segment.
        return segment.Segment == null ? Color.White : segment.Segment.Color;
    }

    private static void DrawSignalSegmentCross(IRailsUser user, SpriteBase sprite, Camera camera, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Color a, Color b, Vector2 screen_position, float sort_offset)
    {
        // With Direction 1 and camera Rotation 1, (1 + 1) % 4 = 2 > 1, so colour a gets frame 2
        // and b gets frame 1; with both at 0 the result is 0 and a gets frame 1. The two colours
        // always land on different frames.
        sprite.Draw(layer, ((user.Direction % 2 + camera.Rotation) % 4 > 1 ? 2 : 1), user.Direction, screen_position, a, camera.Zoom, ChunkDrawHelper.direction_sprite, sort_offset);
        sprite.Draw(layer, ((user.Direction % 2 + camera.Rotation) % 4 > 1 ? 1 : 2), user.Direction, screen_position, b, camera.Zoom, ChunkDrawHelper.direction_sprite, sort_offset);
    }

    private static void DrawSignalSegmentDiagonal(IRailsUser user, SpriteBase sprite, Camera camera, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Color a, Color b, Vector2 screen_position, float sort_offset)
    {
        // Same as the cross helper with the direction parity inverted: Direction 0 and Rotation 1
        // give (1 - 0 + 1) % 4 = 2, so a gets frame 2.
        sprite.Draw(layer, ((1 - user.Direction % 2 + camera.Rotation) % 4 > 1 ? 2 : 1), user.Direction, screen_position, a, camera.Zoom, ChunkDrawHelper.direction_sprite, sort_offset);
        sprite.Draw(layer, ((1 - user.Direction % 2 + camera.Rotation) % 4 > 1 ? 1 : 2), user.Direction, screen_position, b, camera.Zoom, ChunkDrawHelper.direction_sprite, sort_offset);
    }


    /// <summary>
    /// Same frame layout as DrawSignalSegments, but each end is coloured by the train holding its
    /// segment.
    /// </summary>
    public static void DrawSignalSegmentsReservation(this IRailsUser user, SpriteBase sprite, Camera camera, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 screen_position, float sort_offset = 0)
    {
        if (Main.World.no_hud || camera != Main.World.camera) return;
        int variation = user is RailBridgeUser bru ? bru.Local_variation : user.Variation;

        // Unlike the segment overlay, differing segment IDs alone split the rail, with no mouse
        // condition.
        if (user.Signals > 0 || user.Connection_start.signal_segment.ID != user.Connection_end.signal_segment.ID)
        {
            if (variation >= 2 && variation <= 4)
            {
                sprite.Draw(layer, 1, user.Direction, screen_position, GetReservationColor(user.Connection_start.signal_segment), camera.Zoom, ChunkDrawHelper.direction_sprite, sort_offset);
                sprite.Draw(layer, 2, user.Direction, screen_position, GetReservationColor(user.Connection_end.signal_segment), camera.Zoom, ChunkDrawHelper.direction_sprite, sort_offset);
            }
            else if (variation == 1)
            {
                DrawSignalSegmentDiagonal(user, sprite, camera, layer, GetReservationColor(user.Connection_start.signal_segment), GetReservationColor(user.Connection_end.signal_segment), screen_position, sort_offset);
            }
            else
            {
                DrawSignalSegmentCross(user, sprite, camera, layer, GetReservationColor(user.Connection_start.signal_segment), GetReservationColor(user.Connection_end.signal_segment), screen_position, sort_offset);
            }
        }
        else
        {
            sprite.Draw(layer, 0, user.Direction, screen_position, GetReservationColor(user.Connection_start.signal_segment), camera.Zoom, ChunkDrawHelper.direction_sprite, sort_offset);
        }
    }

    /// <summary>
    /// Single-colour overlay: frames 1 and 2 only when the rail has signals, regardless of
    /// variation, else frame 0.
    /// </summary>
    public static void DrawSignalSegments(this IRailsUser user, SpriteBase sprite, Camera camera, DrawSpriteCollection<VertexPositionColorTexture, DrawTexture> layer, Vector2 screen_position, Color color, float sort_offset = 0)
    {
        if (Main.World.no_hud || camera != Main.World.camera) return;

        if (user.Signals > 0)
        {
            sprite.Draw(layer, 1, user.Direction, screen_position, color, camera.Zoom, ChunkDrawHelper.direction_sprite, sort_offset);
            sprite.Draw(layer, 2, user.Direction, screen_position, color, camera.Zoom, ChunkDrawHelper.direction_sprite, sort_offset);
        }
        else
        {
            sprite.Draw(layer, 0, user.Direction, screen_position, color, camera.Zoom, ChunkDrawHelper.direction_sprite, sort_offset);
        }
    }

    public static bool CanDestroyRail(this IRailsUser rail)
    {
        // When Main.World.Limitations.D_rails is false, no rail may be destroyed.
        if (!Main.World.Limitations.D_rails)
        {
            return false;
        }
        
        // Three trains are checked: the one holding the start end's segment, the end segment's
        // train when it differs (so one train is not checked twice), and one found on or next to
        // the rail's tile.
        if (HasTrainOnTop(rail, rail.Connection_start.signal_segment.Train) 
            || (rail.Connection_start.signal_segment.Train != rail.Connection_end.signal_segment.Train 
            && HasTrainOnTop(rail, rail.Connection_end.signal_segment.Train)) 
            || HasTrainOnTop(rail, GetTrainByTile(rail)))
        {
            return false;
        }
        return true;
    }

    private static bool HasTrainOnTop(IRailsUser rail, Train train)
    {
        if (train == null)
        {
            return false;
        }

        // A train with a route is checked along its path entries between its front and back;
        // otherwise each wagon's front and back points are compared with the rail.
        if (train.Navigation.Route != null && train.Navigation.Path_length > 0)
        {
            // Indices run from the front's path_target + 1 up to and including the back's
            // path_target + 1; if the front index is already larger, nothing is checked.
            for (int i = train.Real_front.path_target + 1, j = train.Real_back.path_target + 1; i <= j; i++)
            {
                if (train.Navigation[i].Connection != null && train.Navigation[i].Connection.Parent == rail)
                {
                    return true;
                }
            }
        }
        else
        {
            for (int i = 0; i < train.wagons.Length; i++)
            {
                if (train.wagons[i].Real_front_point.Rail == rail || train.wagons[i].Real_back_point.Rail == rail)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static Train GetTrainByTile(IRailsUser rail)
    {
        // Variations of 4 and above pass an offset of 0.01 to the dynamic object lookup, others
        // pass 0.
        float bridge_offset = rail.Variation >= 4 ? 0.01f : 0;
        var dyn_obj = rail.User.tile.dynamic_objects.Get<WagonUser>(bridge_offset);

        if (dyn_obj != null)
        {
            return dyn_obj.parent;
        }

        // After the rail's own tile, the tile one unit from the rail's position toward each
        // connected end is searched, start end first; the first wagon found gives its train, else
        // null.
        if (rail.Connection_start.Connections != null)
        {
            var dir = rail.Connection_start.Position - rail.User.position;
            dir.Normalize();
            var next_tile = WorldChunkHandler.GetUserOrNull(rail.User.position + dir);

            if (next_tile != null)
            {
                dyn_obj = next_tile.dynamic_objects.Get<WagonUser>(bridge_offset);
                if (dyn_obj != null)
                {
                    return dyn_obj.parent;
                }
            }
        }

        if (rail.Connection_end.Connections != null)
        {
            var dir = rail.Connection_end.Position - rail.User.position;
            dir.Normalize();
            var next_tile = WorldChunkHandler.GetUserOrNull(rail.User.position + dir);

            if (next_tile != null)
            {
                dyn_obj = next_tile.dynamic_objects.Get<WagonUser>(bridge_offset);
                if (dyn_obj != null)
                {
                    return dyn_obj.parent;
                }
            }
        }
        return null;
    }

    public static Color GetReservationColor(TrainReservationWrap reservation)
    {
        // The lock keeps the Reserved check and the Train read together against writers that lock
        // the same object.
        lock (reservation.Reservation)
        {
            // Free segments are white, segments reserved by the selected train use the path-map
            // colour, and others use their train's random colour.
            if (!reservation.Reserved)
            {
                return Color.White;
            }
            if (reservation.Train == Main.World.selected.User_parent)
            {
                return Defaults.color_train_path_map;
            }
            return reservation.Train.Random_color;
        }
    }

    /// <summary>
    /// Chooses an arrow sprite for the rail's signal setup and draws it at position on layer 24,
    /// tinted with Color_helpers from BuildData.
    /// </summary>
    public static void DrawSignalDirection(this IRailsUser rail, Camera camera, DrawSpriteCollectionLayers layers, int direction, Vector3 position)
    {
        Vector2 screen_position = camera.WorldToScreen(position);

        IDrawSpriteDirectional sprite;

        int variation = rail is RailBridgeUser bru ? bru.Local_variation : rail.Variation;

        // Two signals get a two-way arrow and any other count a one-way arrow; variations 2 and 3
        // use their own sprites turned by the rail's Direction, other variations the plain sprite
        // turned by the direction argument.
        if (rail.Signals == 2)
        {
            if (variation == 2)
            {
                sprite = Defaults.arrow_multi_direction_a.sprite.GetDrawSprite(0, rail.Direction, ChunkDrawHelper.direction_sprite);
            }
            else if (variation == 3)
            {
                sprite = Defaults.arrow_multi_direction_b.sprite.GetDrawSprite(0, rail.Direction, ChunkDrawHelper.direction_sprite);
            }
            else
            {
                sprite = Defaults.arrow_multi_direction.sprite.GetDrawSprite(0, direction, ChunkDrawHelper.direction_sprite);
            }
        }
        else
        {
            if (variation == 2)
            {
                // For variations 2 and 3 the inverted arrow is used when a forward signal exists.
                if (rail.GetSignal(SignalDirection.Forward) != null)
                {
                    sprite = Defaults.arrow_one_direction_a_inv.sprite.GetDrawSprite(0, rail.Direction, ChunkDrawHelper.direction_sprite);
                }
                else
                {
                    sprite = Defaults.arrow_one_direction_a.sprite.GetDrawSprite(0, rail.Direction, ChunkDrawHelper.direction_sprite);
                }
            }
            else if (variation == 3)
            {
                if (rail.GetSignal(SignalDirection.Forward) != null)
                {
                    sprite = Defaults.arrow_one_direction_b_inv.sprite.GetDrawSprite(0, rail.Direction, ChunkDrawHelper.direction_sprite);
                }
                else
                {
                    sprite = Defaults.arrow_one_direction_b.sprite.GetDrawSprite(0, rail.Direction, ChunkDrawHelper.direction_sprite);
                }
            }
            else
            {
                sprite = Defaults.arrow_one_direction.sprite.GetDrawSprite(0, direction, ChunkDrawHelper.direction_sprite);
            }
        }

        sprite.Draw(layers[24], screen_position, Color_helpers, camera.Zoom, 0, 0);
    }
}
