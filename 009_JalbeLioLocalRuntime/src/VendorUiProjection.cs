/*
 * Immutable record pairing integer camera dimensions with a floating-point UI scale factor.
 */
namespace JalbeLio.LocalRuntime;

public sealed record VendorUiProjection(int CameraWidth, int CameraHeight, float UiScale);
