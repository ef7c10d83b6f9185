// Stand-in for Unity's LocalKeyword and LocalKeywordSpace: the shader keywords one shader declares (the stand-in's
// shaders declare none, so a keyword looked up is not valid).
namespace UnityEngine.Rendering
{
    public struct LocalKeyword
    {
        internal LocalKeyword(string name, bool valid) { this.name = name; isValid = valid; }

        public string name { get; }
        public bool isValid { get; }
    }

    public struct LocalKeywordSpace
    {
        /// <summary>The keyword of that name that the shader declares; not valid when it declares none such.</summary>
        public LocalKeyword FindKeyword(string name) { return new LocalKeyword(name, false); }
    }
}
