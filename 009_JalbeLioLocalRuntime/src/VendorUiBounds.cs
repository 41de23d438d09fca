/*
 * Immutable rectangle given by a client-space position plus floating-point width and height.
 */
namespace JalbeLio.LocalRuntime;

public sealed record VendorUiBounds(float ClientX, float ClientY, float Width, float Height);
