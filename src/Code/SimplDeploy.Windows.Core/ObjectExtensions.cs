namespace SimplDeploy.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Hands the value on as a variable, so that an expression can use it again
        /// </summary>
        public static T Var<T>(this T value, out T variable)
        {
            variable = value;
            return value;
        }
    }
}
