namespace Zalrovo.LibKy
{
    internal class KyType
    {
       
    }
    /// <summary>
    ///<para>Zalrovo type for int.</para>
    /// </summary>
    public struct Ktii
    {
        /// <summary>  
        /// Create a structure by specifying values.
        /// </summary>
        ///<param name="a">
        /// A starting index that defines the selected Text.
        ///</param>
        ///<param name="b">
        /// A length index that defines the selected Text.
        ///</param>
        public Ktii(int a, int b)
        {
            // The fields are public and mutable. Copies of this struct are separate values, so
            // changing a copy's a or b leaves the original unchanged.
            this.a = a;
            this.b = b;
        }
        /// <summary>  
        /// Specifies the int of the value contained in the structure.  
        /// </summary>
        public int a;
        /// <summary>     
        /// Specifies the int of the value contained in the structure.  
        /// </summary>     
        public int b;
    }
}
