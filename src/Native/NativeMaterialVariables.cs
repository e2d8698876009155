/*
 * Reads the particle attribute at m_nVariableField, default 18, and multiplies it by m_flScale,
 * default 1.
 */
using UnityEngine;
namespace Wish.Quarezo.Native {
public static class NativeMaterialVariables {
    public static int Field(Data binding) => binding.I("m_nVariableField", 18);
    public static float Scalar(Data binding, Particle p) => p.S[Field(binding)] * binding.F("m_flScale", 1f);
    public static V3 Vector(Data binding, Particle p) => p.V[Field(binding)] * binding.F("m_flScale", 1f);
} }
