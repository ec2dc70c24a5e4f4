/*
 * Turns wall, opening, slab and floor-contour data from the architecture model into Rhino line
 * geometry. Every point that becomes Rhino geometry goes through TransformListOfPoints, which
 * scales each coordinate, rounds it and then maps it through the given coordinate system. Walls
 * become one line at floor elevation, openings are placed along their wall's base line, and slab
 * and floor polygons become closed loops of edge lines. The methods keep no state of their own and
 * return nested lists that follow the order of their inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Spatial;
using MathNet.Spatial.Euclidean;
using Rhino.Geometry;
using Models.Externals.Revit;
using Models.Architecture.Common;
using SpatialUtils;
using CoordinateSystem = SpatialUtils.MathNet.Spatial.Euclidean.CoordinateSystem;

namespace Symedor.GrasshopperPlugin
{


    public static class ConvertersRem
    {

        /// <summary>
        /// Exact number of meters in one international foot.
        /// </summary>
        public static readonly double FeetToMeters = 0.3048;



        /// <summary>
        /// Returns four lists, each with one sublist per wall in the order of walls; within a
        /// sublist the entries follow that wall's Openings, so line, type, asset id and height at
        /// the same indices describe the same opening.
        /// </summary>
        public static (List<List<Line>> cs, List<List<String>> types,
            List<List<string>> names, List<List<double>> z) GetWallOpenings
            (CoordinateSystem bcs, float floorElevation, List<UnitWallDef2Revit> walls, float scaleFactor, int rounding = 3)
        {

            List<List<Line>> rhOpeningLines = new List<List<Line>>();
            List<List<string>> rhOpeningTypes = new List<List<string>>();
            List<List<string>> rhOpeningAssetsId = new List<List<string>>();
            List<List<double>> rhOpeningHeights = new List<List<double>>();


            foreach (var wall in walls)
            {
                // Only X and Y of the first two Geom points are read, so each needs at least two
                // values; heights come from floorElevation and the opening offset instead.
                Point2D begWall = new Point2D(wall.Geom[0][0], wall.Geom[0][1]);
                Point2D ending = new Point2D(wall.Geom[1][0], wall.Geom[1][1]);

                Line2D wallBaseLine = new Line2D(begWall, ending);
                // A null Openings is replaced on the caller's wall object, so every wall still
                // adds a sublist, even an empty one, and the indices stay aligned with walls.
                if (wall.Openings == null)
                {
                    wall.Openings = new List<UnitOpeningDefRevit>();
                }
                rhOpeningTypes.Add(wall.Openings.Select(o => o.Type).ToList());
                rhOpeningAssetsId.Add(wall.Openings.Select(o => o.AssetIdentity).ToList());
                // Heights never pass through TransformListOfPoints, so they are scaled here but
                // not rounded or mapped through bcs.
                rhOpeningHeights.Add(wall.Openings.Select(o => (double)(scaleFactor * o.Height)).ToList());

                List<Line> rhOpeningLinesSubList = new List<Line>();
                foreach (UnitOpeningDefRevit opening in wall.Openings)
                {
                    // The centre lies CentRelatPos of the way along the wall, and the width is
                    // split evenly around it; for a wall from (0,0) to (10,0) with CentRelatPos
                    // 0.3 and Width 2, the centre is (3,0) and the opening runs from (2,0) to
                    // (4,0).
                    Vector2D intPointVec = wallBaseLine.Direction.ScaleBy(wallBaseLine.Length * opening.CentRelatPos);
                    Point2D intPoint = begWall.Move(intPointVec);
                    Point2D begPoint = intPoint.Move(wallBaseLine.Direction.Negate().ScaleBy(0.5 * opening.Width));
                    Point2D endPoint = intPoint.Move(wallBaseLine.Direction.ScaleBy(0.5 * opening.Width));

                    // Both ends sit at floorElevation plus the opening offset in unscaled model
                    // units; scaling, rounding and the mapping through bcs all happen inside the
                    // transform.
                    List<Position> transformedPoints = TransformListOfPoints(
                        new List<Position>(){
                            new Position()
                            {
                                X = (float) begPoint.X,
                                Y = (float) begPoint.Y,
                                Z = floorElevation + opening.Offset
                            },
                            new Position()
                            {
                                X = (float) endPoint.X,
                                Y = (float) endPoint.Y,
                                Z = floorElevation + opening.Offset 
                            }
                        },
                        bcs,
                        scaleFactor,
                        rounding
                    );

                    Rhino.Geometry.Point3d rhBegPoint = new Point3d(transformedPoints[0].X, transformedPoints[0].Y, transformedPoints[0].Z);
                    Rhino.Geometry.Point3d rhEndPoint = new Point3d(transformedPoints[1].X, transformedPoints[1].Y, transformedPoints[1].Z);

                    rhOpeningLinesSubList.Add(
                        new Rhino.Geometry.Line(rhBegPoint, rhEndPoint));
                }

                // The sublist is added even when empty, which keeps this list parallel to the
                // type, id and height lists.
                rhOpeningLines.Add(rhOpeningLinesSubList);
            }

            return (rhOpeningLines, rhOpeningTypes, rhOpeningAssetsId, rhOpeningHeights);
        }

        

        /// <summary>
        /// Each geometry gives one line from its first point to its second at floorElevation; any
        /// further points are ignored, and a geometry with fewer than two points throws when
        /// indexed.
        /// </summary>
        public static List<Line> GetWalls(CoordinateSystem bcs, 
            float floorElevation, 
            List<List<List<float>>> wallGeoms, 
            float scaleFactor, 
            int rounding = 3)
        {
            var converted = wallGeoms.Select(
                (List<List<float>> g) =>
                {
                    return new List<Position>() {
                            new Position()
                            {
                                X = g[0][0],
                                Y = g[0][1],
                                Z = floorElevation
                            },
                            new Position()
                            {
                                X = g[1][0],
                                Y = g[1][1],
                                Z = floorElevation
                            }
                        };
                }
            ).Select(
                (List<Position> lp) =>
                {
                    return TransformListOfPoints(lp, bcs, scaleFactor, rounding);
                }
            ).ToList();

                List<Line> rh = new List<Line>();

                foreach (var c in converted)
                {
                    Rhino.Geometry.Point3d
                    s = new Point3d(c[0].X, c[0].Y, c[0].Z),
                    e = new Point3d(c[1].X, c[1].Y, c[1].Z);
                    Rhino.Geometry.Line l = new Rhino.Geometry.Line(s, e);
                    rh.Add(l);
                }
                return rh;
        }

        /// <summary>
        /// For each slab the result pairs its Id with a list of closed loops: the outer polygon
        /// first, then each opening polygon in order.
        /// </summary>
        public static List<(List<List<Line>> contours, int id)> GetSlabs(
            CoordinateSystem bcs, List<SlabDefinitionV2> slabs, float scalFactor, int rounding = 3)
        {
            List<(List<List<Line>> slabGeometries, int slabId)> result = new List<(List<List<Line>> slabGeometries, int slabId)>();

            // A null slab list gives an empty result instead of an exception.
            foreach (SlabDefinitionV2 slabDef in slabs ?? new List<SlabDefinitionV2>())
            {
                List<List<Position>> polygons = new List<List<Position>>() { slabDef.Geometry.Polygon };

                if (slabDef.Geometry.Openings != null && slabDef.Geometry.Openings.Count > 0)
                {
                    polygons.AddRange(slabDef.Geometry.Openings.Select(gg => gg.Polygon).ToList());
                }

                List<List<Position>> rhPolygons = (
                    from llp in polygons
                    select ConvertersRem.TransformListOfPoints(llp, bcs, scalFactor, rounding)).ToList();

                var rhPolygonLines = new List<List<Rhino.Geometry.Line>>();
                
                foreach(List<Position> rhPolygon in rhPolygons)
                {
                    List<Rhino.Geometry.Line> rhLines = new List<Rhino.Geometry.Line>();
                    for (int i = 0; i < rhPolygon.Count; i++)
                    {
                        // Each edge runs from the previous vertex to the current one, and vertex 0
                        // pairs with the last vertex, which closes the loop; vertices A, B, C give
                        // the edges C→A, A→B and B→C.
                        int BegOrder = i == 0 ? rhPolygon.Count - 1 : i - 1;
                        Rhino.Geometry.Point3d begPoint = new Rhino.Geometry.Point3d(rhPolygon[BegOrder].X, rhPolygon[BegOrder].Y, rhPolygon[BegOrder].Z);
                        Rhino.Geometry.Point3d endPoint = new Rhino.Geometry.Point3d(rhPolygon[i].X, rhPolygon[i].Y, rhPolygon[i].Z);
                        rhLines.Add(new Rhino.Geometry.Line(begPoint, endPoint));
                    }

                    // An empty polygon gives no lines and is dropped, so later loops move down one
                    // index.
                    if (rhLines.Count > 0)
                        rhPolygonLines.Add(rhLines);
                }

                result.Add((rhPolygonLines, slabDef.Id));
            }

            return result;
        }

        /// <summary>
        /// Roof floors read their Roofs, and other floors read their Contours; contours that give
        /// no lines are left out.
        /// </summary>
        public static List<List<Line>> GetFloorContours(CoordinateSystem bcs, FloorDefinition floor, float scaleFactor, int rounding = 3)
        {
            var contours = floor.IsRoof ? GetContours(floor.Roofs) : GetContours(floor.Contours);

            List<List<Line>> geomsContours = new List<List<Line>>();
            foreach (var c in contours)
            {
                var tempContour = GetContour(bcs, c, scaleFactor, rounding);
                if (tempContour.Count > 0) geomsContours.Add(tempContour);
            }

            return geomsContours;
        }

        /// <summary>
        /// Builds the same closed loop of edges as GetSlabs, each edge ending at vertex i and
        /// starting at the vertex before it.
        /// </summary>
        public static List<Line> GetContour(CoordinateSystem bcs, List<Position> contour, float scaleFactor, int rounding = 3)
        {

            var convertedC = ConvertersRem.TransformListOfPoints(contour, bcs, scaleFactor, rounding);
            List<Line> l = new List<Line>();
            for (int i = 0; i < convertedC.Count; i++)
            {
                int i2 = ((i != 0) ? (i - 1) : (convertedC.Count - 1));
                Rhino.Geometry.Point3d
                s = new Point3d(convertedC[i2].X, convertedC[i2].Y, convertedC[i2].Z),
                e = new Point3d(convertedC[i].X, convertedC[i].Y, convertedC[i].Z);
                l.Add(new Rhino.Geometry.Line(s, e));
            }
            return l;
        }

        /// <summary>
        /// The result lists every opening polygon from all contours first, then the outer polygons,
        /// and skips null polygons. This order is the reverse of the one GetSlabs uses.
        /// </summary>
        public static List<List<Position>> GetContours(List<FloorContourDefinition> contours)
        {
            var resultConts = contours.Where(o => o.Openings != null && o.Openings.Count > 0).SelectMany(o => o.Openings).Where(o => o.Polygon != null).Select(o => o.Polygon).ToList();
            resultConts.AddRange(contours.Where(o => o.Polygon != null).Select(o => o.Polygon));

            return resultConts;
        }




	/// <summary>
	/// Rounding happens before the coordinate-system mapping, so the transformed values are not
	/// rounded themselves; with scaleFactor 2 and rounding 3, X = 1.23456 becomes 2.469 before the
	/// mapping.
	/// </summary>
	public static List<Position> TransformListOfPoints(List<Position> points,
            CoordinateSystem translate, float scaleFactor, int rounding)

        {

            return points.Select(
                  p =>
                {
                    return new Point3D(
                      Math.Round(scaleFactor * p.X, rounding),
                      Math.Round(scaleFactor * p.Y, rounding),
                      Math.Round(scaleFactor * p.Z, rounding));
                }
                ).Select(
                  p =>
                {
                    // Every scaled and rounded point is passed through the supplied coordinate
                    // system, and the result is narrowed back to float Positions.
                    return translate.Transform(p);
                }
                ).Select(
                  p =>
                  {
                      return new Position()
                      {
                          X = (float)p.X,
                          Y = (float)p.Y,
                          Z = (float)p.Z
                      };
                  }
                ).ToList();

        }

        /// <summary>
        /// Multiplies all three coordinates of the given position by scaleFactor, with no rounding
        /// and no coordinate-system mapping, unlike TransformListOfPoints.
        /// </summary>
        internal static Position ScalePostion(Position position, float scaleFactor)
        {
            position.X = scaleFactor * position.X;
            position.Y = scaleFactor * position.Y;
            position.Z = scaleFactor * position.Z;
            return position;
        }

    }

}
