namespace ALRALOR.Shared.Math;

/// <summary>3-D float vector (the sky code passes mapped ship velocities in it).</summary>
public struct Vector3
{
    public float X;
    public float Y;
    public float Z;

    public Vector3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Vector3 Zero => new Vector3(0f, 0f, 0f);
}
