/*
 * Contract for cloneable elements that give, for a given origin point, one outer 2D path, several
 * inner 2D paths, pocket paths and 3D digging paths.
 */
using Rhino.Geometry;
using System.Collections.Generic;
using System;
using cyrolor.ShopbotCAM.Models;

namespace cyrolor.ShopbotCAM.Elements
{
    public interface IElement : ICloneable
    {
        List<Coord2d> GetOuterPath(Point3d origin);                
        List<List<Coord2d>> GetInnerPaths(Point3d origin);        
        /// <summary>
        /// Each inner list is one separate path, so an element may return several.
        /// </summary>
        List<PocketPath> GetPocketPaths(Point3d origin);          
        List<List<Coord3d>> GetDiggingPaths(Point3d origin);       
    }
}
