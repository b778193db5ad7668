/*
 * Stand-in for the maker's RaldaNo.ValidationAttributes package, which cannot be had: a string
 * shorter than the given length fails validation.
 */
namespace RaldaNo.ValidationAttributes
{
    using System.ComponentModel.DataAnnotations;

    public class StringMinLengthAttribute : MinLengthAttribute
    {
        public StringMinLengthAttribute(int length) : base(length)
        {
        }
    }
}
