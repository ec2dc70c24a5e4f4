// Stand-in for Rhino's host API (RhinoCommon, namespace Rhino.DocObjects), written for this project.
// Plain own code: document objects, block definitions and references, object attributes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>
    /// The flag values differ from RhinoCommon's, where Curve is 4 and Mesh is 32, and kinds such
    /// as points, annotations and lights are missing here. Compare these values by name, not by
    /// number.
    /// </summary>
    [Flags]
    public enum ObjectType
    {
        None = 0,
        Curve = 1,
        Surface = 2,
        Brep = 4,
        Mesh = 8,
        Extrusion = 16,
        InstanceReference = 32,
        AnyObject = -1
    }

    /// <summary>
    /// RhinoCommon's enum also has ColorFromMaterial and ColorFromParent. This stub has only the
    /// layer and object sources, and it never looks up a layer.
    /// </summary>
    public enum ObjectColorSource
    {
        ColorFromLayer,
        ColorFromObject
    }

    public class ObjectAttributes
    {
        public Color ObjectColor { internal get; set; } = Color.Black;

        public ObjectColorSource ColorSource { internal get; set; } = ObjectColorSource.ColorFromLayer;

        internal string Name { get; set; }

        /// <summary>The colour the object is drawn with (the default layer colour is black).</summary>
        internal Color DisplayColor => ColorSource == ObjectColorSource.ColorFromObject ? ObjectColor : Color.Black;

        internal ObjectAttributes Duplicate()
        {
            return (ObjectAttributes)MemberwiseClone();
        }
    }

    public class RhinoObject
    {
        private Mesh[] renderMeshes;

        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes, RhinoDoc doc)
        {
            Id = Guid.NewGuid();
            Geometry = geometry;
            Attributes = attributes?.Duplicate() ?? new ObjectAttributes();
            Document = doc;
        }

        internal static RhinoObject Create(GeometryBase geometry, ObjectAttributes attributes, RhinoDoc doc)
        {
            return geometry is InstanceReferenceGeometry
                ? new InstanceObject(geometry, attributes, doc)
                : new RhinoObject(geometry, attributes, doc);
        }

        internal RhinoDoc Document { get; }

        internal ObjectAttributes Attributes { get; }

        internal bool IsSelected { get; private set; }

        public Guid Id { get; }

        public GeometryBase Geometry { get; }

        public string Name => Attributes.Name ?? string.Empty;

        public ObjectType ObjectType
        {
            get
            {
                switch (Geometry)
                {
                    case Curve _: return ObjectType.Curve;
                    case Brep _: return ObjectType.Brep;
                    case Extrusion _: return ObjectType.Extrusion;
                    case Mesh _: return ObjectType.Mesh;
                    case InstanceReferenceGeometry _: return ObjectType.InstanceReference;
                    default: return ObjectType.None;
                }
            }
        }

        public bool IsMeshable(MeshType type)
        {
            return Geometry is Mesh || Geometry is Brep || Geometry is Extrusion;
        }

        /// <summary>
        /// Copies of the render meshes: a mesh object's own mesh, a brep's or extrusion's only after
        /// <see cref="CreateMeshes"/>; empty otherwise.
        /// </summary>
        public Mesh[] GetMeshes(MeshType type)
        {
            if (Geometry is Mesh)
            {
                return new[] { Mesh.CreateFrom(Geometry) };
            }
            return renderMeshes == null ? new Mesh[0] : renderMeshes.Select(m => Mesh.CreateFrom(m)).ToArray();
        }

        public int CreateMeshes(MeshType type, MeshingParameters parameters, bool ignoreCustomParameters)
        {
            if (Geometry is Mesh || !IsMeshable(type))
            {
                return 0;
            }
            var mesh = Mesh.CreateFrom(Geometry);
            renderMeshes = mesh == null ? null : new[] { mesh };
            return renderMeshes?.Length ?? 0;
        }

        /// <summary>
        /// This stub always takes the new state and returns 1 or 0. Rhino refuses objects that
        /// cannot be selected and can also return 2 for a persistent selection.
        /// </summary>
        public int Select(bool on)
        {
            IsSelected = on;
            return on ? 1 : 0;
        }
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(GeometryBase geometry, ObjectAttributes attributes, RhinoDoc doc)
            : base(geometry, attributes, doc)
        {
        }

        private InstanceReferenceGeometry Reference => (InstanceReferenceGeometry)Geometry;

        public InstanceDefinition InstanceDefinition => Document?.InstanceDefinitions.FindId(Reference.ParentIdefId);

        public Transform InstanceXform => Reference.Xform;

        public Point3d InsertionPoint
        {
            get
            {
                var point = Point3d.Origin;
                point.Transform(InstanceXform);
                return point;
            }
        }
    }

    public class InstanceDefinition
    {
        private readonly List<RhinoObject> members;

        internal InstanceDefinition(string name, string description, List<RhinoObject> members, int index)
        {
            Id = Guid.NewGuid();
            Name = name;
            Description = description;
            Index = index;
            this.members = members;
        }

        public Guid Id { get; }

        internal string Name { get; }

        internal string Description { get; }

        internal int Index { get; }

        public RhinoObject[] GetObjects()
        {
            return members.ToArray();
        }
    }

    public class ObjRef
    {
        private readonly RhinoObject rhinoObject;

        public ObjRef(RhinoObject rhinoObject)
        {
            this.rhinoObject = rhinoObject;
        }

        public RhinoObject Object()
        {
            return rhinoObject;
        }

        public Curve Curve()
        {
            return rhinoObject?.Geometry as Curve;
        }

        public Brep Brep()
        {
            return rhinoObject == null ? null : Geometry.Brep.TryConvertBrep(rhinoObject.Geometry);
        }
    }
}
