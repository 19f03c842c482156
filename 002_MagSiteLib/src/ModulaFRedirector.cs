/*
 * Redirects a request by swapping the lowercase .aspx extension in its raw URL for .modf, or
 * writes an HTML error page when there is nothing to swap.
 */
using System;

using System.Web;

namespace MagSiteLib
{
    //
    // at Revision 0.29(Draft): '.aspx'拡張子の実働コードのASP.NETリソースにアクセスされた際に、'.modf'拡張子のクラスラップされたASP.NETリソースにリダイレクトさせるモジュール
    //
    // 拡張子.aspxのリソースにアクセスした時のみ、リダイレクトを行い、他の拡張子のとき(.classなど)には作用させないようにする。':''(単一引用符)を拡張子にして'.aspx'拡張子と見分けられないようにしているからである。
    //
    public class ModulaFRedirector
    {
        public static void Redirect(HttpResponse response, HttpRequest request)
        {
            var redirectedUrl = request.RawUrl.Replace(".aspx", ".modf");
            // Replace is case-sensitive and changes every occurrence, query string included, so a
            // URL using .ASPX is left unchanged and ends up here.
            if (redirectedUrl == request.RawUrl)
            {
                using (var quick_h = new NestedHtmlWriter.NhQuickDocument(response.Output, "Redirect Error"))
                {
                    var h = quick_h.B;
                    h.WriteHxText(1, "Redirect Error");
                    h.WritePText("拡張子.aspxのリソースのみ拡張子.modfにリダイレクトされます。");
                    h.WritePText(".aspxは小文字で表記されている必要があります。大文字で指定している場合は小文字に直してご使用下さい。");
                    h.WritePText("指定されたURL: " + request.RawUrl );
                }
                return;
            }
            // Passing true ends the current response once the redirect is issued.
            response.Redirect(redirectedUrl, true);
        }
    }
}
