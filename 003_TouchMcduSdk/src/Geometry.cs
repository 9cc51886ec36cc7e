/*
 * The geometry namespace the layouts name; the shapes themselves stand in Airbus/Layout.cs.
 */
namespace TouchMcdu.Sdk.Geometry
{
}
