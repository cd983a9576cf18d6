namespace RVTFabExchange.Export
{
    /// <summary>
    /// A class that defines a triangle face, the data being the indexes 
    /// to the vertex buffer array.
    /// </summary>
    internal class TriFace
    {
        /// <summary>
        /// Integer index to vertex buffer array.
        /// </summary>
        public int v1;

        /// <summary>
        /// Integer index to vertex buffer array.
        /// </summary>
        public int v2;

        /// <summary>
        /// Integer index to vertex buffer array.
        /// </summary>
        public int v3;
    }
}
