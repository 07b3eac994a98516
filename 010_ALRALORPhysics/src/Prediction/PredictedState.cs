/*
 * One 2D body snapshot: position, velocity, rotation, angular velocity, linear and angular
 * momentum, and a turn direction.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
namespace ALRALOR.Physics.Prediction
{
public struct PredictedState
{
public Vector2 Position;
public Vector2 Velocity;
public float Rotation;
public float AngularVelocity;
public Vector2 LinearMomentum;
public float AngularMomentum;
public int TurnDir;
}
}
