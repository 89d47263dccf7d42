// Placeholder for the ship exhaust shader: the Unity stand-in only needs the asset to exist.
Shader "FactoryPrototype/ShipExhaust"
{
    SubShader { Pass { } }
}
