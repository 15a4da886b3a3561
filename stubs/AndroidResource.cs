// Empty stand-in for the resource base that an Android build generates for src/Resource.Designer.cs;
// no Android build runs here.
namespace _Microsoft.Android.Resource.Designer;

public class Resource { }
