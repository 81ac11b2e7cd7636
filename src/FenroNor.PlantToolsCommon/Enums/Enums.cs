// The namespace of the maker's common enums; ExternalDataSource.cs imports it, none of its types is used yet.
namespace FenroNor.PlantToolsCommon.Enums
{
}
