/*
 * Checks that TextDescription writes each cookie as name=value followed by CRLF, in collection
 * order.
 */
using System.Net;
using Intuit.Spc.Authorization.Internal.Utilities;
using Xunit;

namespace Intuit.Spc.Authorization.Tests
{
    public class CookieDescriptionTests
    {
        [Fact]
        public void CookieTextDescriptionGivesLinePerCookie()
        {
            var cookies = new CookieCollection { new Cookie("a", "1"), new Cookie("b", "2") };

            Assert.Equal("a=1\r\nb=2\r\n", cookies.TextDescription());
        }
    }
}
