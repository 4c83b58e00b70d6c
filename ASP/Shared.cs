/*
 * Provides Razor helpers that pages call to write markup into the output. The anti-forgery helper
 * fetches a fresh cookie and form token pair and writes both into a csrf-token meta tag. A
 * protected property exposes the HttpApplication of the current request.
 */
using System;
using System.Web;
using System.Web.Helpers;
using System.Web.Security;
using System.Web.UI;
using System.Web.WebPages;
using System.Web.WebPages.Html;

namespace ASP
{
    public class Shared : System.Web.WebPages.HelperPage
    {
        public static System.Web.WebPages.HelperResult AddAntiFrogeryTokenMeta()
        {
            return new System.Web.WebPages.HelperResult(__razor_helper_writer => {
                // Passing null as the old cookie token asks for a new cookie token together with
                // its matching form token.
                AntiForgery.GetTokens(null, out var cookieToken, out var formToken);
                WriteLiteralTo(__razor_helper_writer, "    <meta");
                WriteLiteralTo(__razor_helper_writer, " name=\"csrf-token\"");
                // The content value is cookieToken, a colon, then formToken; for example, tokens
                // abc and xyz give content="abc:xyz", so script reading the tag must split on the
                // colon.
                WriteAttributeTo(__razor_helper_writer, "content", Tuple.Create(" content=\"", 169), Tuple.Create("\"", 202)
                , Tuple.Create(Tuple.Create("", 179), Tuple.Create<System.Object, System.Int32>(cookieToken
                , 179), false)
                , Tuple.Create(Tuple.Create("", 191), Tuple.Create(":", 191), true)
                , Tuple.Create(Tuple.Create("", 192), Tuple.Create<System.Object, System.Int32>(formToken
                , 192), false)
                );
                WriteLiteralTo(__razor_helper_writer, ">\r\n");
            }
            );
        }

public static System.Web.WebPages.HelperResult AntiClickJack()
{
            return new System.Web.WebPages.HelperResult(__razor_helper_writer => {
            }
            );
        }

/// <summary>
/// Goes through HelperPage's static Context, so it only works while a request context is set.
/// </summary>
protected static System.Web.HttpApplication ApplicationInstance
{
            get
            {
                return System.Web.WebPages.HelperPage.Context.ApplicationInstance;
            }
        }

    }
}
