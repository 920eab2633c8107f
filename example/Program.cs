/*
 * Reads the vertex and triangle lines of the OBJ file named by the only argument into a mesh and
 * decomposes it with VHACD. It prints each hull, then each collider generated onto a new game
 * object named after the file. Lines other than four-token v or f lines are ignored, so faces with
 * more than three corners are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Convexify;
using UnityEngine;

// Decomposes a Wavefront OBJ file into convex hulls and prints them with their colliders.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <file.obj>");
    return 1;
}

var vertices = new List<Vector3>();
var indices = new List<int>();
foreach (var line in File.ReadLines(args[0]))
{
    // A null separator array splits on any whitespace, and RemoveEmptyEntries drops the gaps, so
    // runs of spaces or tabs still yield four tokens.
    var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 4 && parts[0] == "v")
    {
        vertices.Add(new Vector3(float.Parse(parts[1], CultureInfo.InvariantCulture),
                                 float.Parse(parts[2], CultureInfo.InvariantCulture),
                                 float.Parse(parts[3], CultureInfo.InvariantCulture)));
    }
    else if (parts.Length == 4 && parts[0] == "f")
    {
        // "a/b/c" is taken by its vertex number, which counts from 1.
        for (var i = 1; i < 4; i++)
        {
            // For example, the token 7/2/5 keeps vertex 7 and stores it as index 6.
            indices.Add(int.Parse(parts[i].Split('/')[0], CultureInfo.InvariantCulture) - 1);
        }
    }
}

var mesh = new Mesh();
mesh.SetVertices(vertices);
mesh.SetIndices(indices, MeshTopology.Triangles, 0);

var vhacd = new VHACD();
var decomposition = vhacd.Compute(mesh, 0);
Console.WriteLine($"{decomposition.ConvexHulls.Count} hull(s)");
foreach (var hull in decomposition.ConvexHulls)
{
    Console.WriteLine($"{hull}: volume {hull.Volume:F4}, center {hull.Center}, " +
                      $"bounds {hull.MinBounds} to {hull.MaxBounds}");
}

var target = new GameObject(Path.GetFileNameWithoutExtension(args[0]));
foreach (var collider in vhacd.GenerateColliders(decomposition, target))
{
    var meshCollider = (MeshCollider)collider;
    Console.WriteLine($"{collider.name}: parent {collider.transform.parent.name}, " +
                      $"convex {meshCollider.convex}, trigger {collider.isTrigger}");
}

return 0;
