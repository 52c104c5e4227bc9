/*
 * Stores a marked field's outline polygon in a networked ZDO, reads it back and derives the
 * geometry that hit tests use. Write packs an int count followed by each point into one ZPackage
 * byte array, and stores the creator, creator name and guild under their own keys. Read reverses
 * this and calls Prepare, which derives the first-edge direction, a perpendicular and an
 * axis-aligned bounding box. Contains, EdgeDistance and Area hand the raw points to Geometry.
 */
using System.Collections.Generic;
using GC.Shared;
using UnityEngine;

namespace GC.Client.Fields
{
    /// <summary>
    /// Ein markiertes Feld: Umrandung am Boden. Jedes Feld ist ein
    /// Welt-Objekt (GC_Field); die Punkte liegen im ZDO und gehen so an jeden
    /// mit, auch an neu Hinzukommende. Die Daten holt sich jeder lokal aus dem
    /// ZDO (FieldView).
    /// </summary>
    internal sealed class Field
    {
        /// <summary>
        /// The keys are hashed with GetStableHashCode, so every peer derives the same ZDO key from
        /// the same string.
        /// </summary>
        internal static readonly int PointsHash = "gc_field_pts".GetStableHashCode();
        internal static readonly int CreatorHash = "gc_field_creator".GetStableHashCode();
        internal static readonly int CreatorNameHash = "gc_field_creator_name".GetStableHashCode();
        internal static readonly int GuildHash = "gc_field_guild".GetStableHashCode();

        public readonly List<Vector3> Points = new List<Vector3>();
        public long Creator;
        public string CreatorName = "";
        public int Guild = -1;

        /// <summary>
        /// Origin fails on an empty list, but Read only returns fields with at least three points.
        /// </summary>
        public Vector3 Origin => Points[0];
        /// <summary>
        /// Along, Inward and the bounds stay zero until Prepare sets them.
        /// </summary>
        public Vector3 Along;
        public Vector3 Inward;
        public float MinX, MaxX, MinZ, MaxZ;

        // --- ZDO-Form: Punkte als Paket (Anzahl, dann Punkte), Gründerin und Clan als eigene Werte ---

        public static Field Read(ZDO zdo)
        {
            byte[] pts = zdo.GetByteArray(PointsHash, null);
            // Fewer than 4 bytes cannot hold even the leading int count, so the field is not read.
            if (pts == null || pts.Length < 4)
            {
                return null;
            }
            Field field = new Field
            {
                Creator = zdo.GetLong(CreatorHash, 0),
                CreatorName = zdo.GetString(CreatorNameHash, ""),
                Guild = zdo.GetInt(GuildHash, -1),
            };
            try
            {
                ZPackage package = new ZPackage(pts);
                int count = package.ReadInt();
                // The count is capped at 4096. Any exception while unpacking, for example from a
                // short buffer, makes Read return null.
                for (int i = 0; i < count && i < 4096; i++)
                {
                    field.Points.Add(package.ReadVector3());
                }
            }
            catch
            {
                return null;
            }
            // Prepare can still return null here when the first two points coincide horizontally.
            return field.Points.Count < 3 ? null : field.Prepare();
        }

        /// <param name="guild">Clan der Gründerin, -1 ohne Clan</param>
        public static void Write(ZDO zdo, List<Vector3> points, long creator, string creatorName, int guild)
        {
            // This layout must match Read: first the int count, then one Vector3 per point.
            ZPackage package = new ZPackage();
            package.Write(points.Count);
            foreach (Vector3 p in points)
            {
                package.Write(p);
            }
            zdo.Set(PointsHash, package.GetArray());
            zdo.Set(CreatorHash, creator);
            zdo.Set(CreatorNameHash, creatorName);
            zdo.Set(GuildHash, guild, false);
        }

        /// <summary>Richtungen und Grenzen aus dem Rand ableiten; null ohne gültige erste Kante.</summary>
        public Field Prepare()
        {
            // Only the first edge sets the direction. Its y is zeroed so that slopes do not tilt
            // it.
            Vector3 along = Points[1] - Points[0];
            along.y = 0;
            // A squared length below 0.0001 means the first two points are less than 0.01 apart
            // horizontally, and the field is rejected.
            if (along.sqrMagnitude < 0.0001f)
            {
                return null;
            }
            Along = along.normalized;
            // Rotates Along by 90° in the XZ plane, so (1,0,0) gives (0,0,1). The sign then
            // follows the winding that SignedArea reports.
            Inward = new Vector3(-Along.z, 0, Along.x);
            if (Geometry.SignedArea(Points) < 0f)
            {
                Inward = -Inward;
            }
            // The bounds start at the opposite extremes, so the first point overwrites all four.
            MinX = MinZ = float.MaxValue;
            MaxX = MaxZ = float.MinValue;
            foreach (Vector3 p in Points)
            {
                MinX = Mathf.Min(MinX, p.x);
                MaxX = Mathf.Max(MaxX, p.x);
                MinZ = Mathf.Min(MinZ, p.z);
                MaxZ = Mathf.Max(MaxZ, p.z);
            }
            return this;
        }

        public bool Contains(Vector3 point)
        {
            return Geometry.Contains(Points, point.x, point.z);
        }

        public float EdgeDistance(Vector3 point)
        {
            return Geometry.EdgeDistance(Points, point);
        }

        public float Area => Mathf.Abs(Geometry.SignedArea(Points));

        public static Vector3 Centroid(List<Vector3> points)
        {
            Vector3 sum = Vector3.zero;
            foreach (Vector3 p in points)
            {
                sum += p;
            }
            // Averages the vertices; this is not the area centroid. For example, (0,0), (2,0) and
            // (2,2) give (4/3, 2/3). Max(1, …) makes an empty list return Vector3.zero instead of
            // dividing by zero.
            return sum / Mathf.Max(1, points.Count);
        }
    }
}
