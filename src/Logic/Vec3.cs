namespace CraftFromDrawersAndChests.Logic;

/// <summary>A plain, Unity-free 3D vector used by the pure logic layer in place of `UnityEngine.Vector3`.</summary>
public readonly struct Vec3
{
    public readonly float X;
    public readonly float Y;
    public readonly float Z;

    public Vec3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    /// <summary>
    /// Range checks compare this value with the range squared, so no square root is needed.
    /// </summary>
    public float SqrDistanceTo(Vec3 other)
    {
        var dx = X - other.X;
        var dy = Y - other.Y;
        var dz = Z - other.Z;
        return (dx * dx) + (dy * dy) + (dz * dz);
    }

    public float DistanceTo(Vec3 other)
    {
        return (float)System.Math.Sqrt(SqrDistanceTo(other));
    }
}
