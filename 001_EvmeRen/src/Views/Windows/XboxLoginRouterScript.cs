using System.Text.Json;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// Builds the document-created script of the Microsoft sign-in pages. It defines
    /// window._ssRoute, which the window calls while a page is open: it clicks the first choice the
    /// match rules rank highest (by its phrases; with emailMatch, a choice showing an email address
    /// counts as "email a code"), and when no choice matches it posts "SSMISS:" with the page's
    /// choice texts, once per page.
    /// </summary>
    public static class XboxLoginRouterScript
    {
        public static string Build(string matchRulesJson)
        {
            string rules = JsonSerializer.Serialize(matchRulesJson ?? "{}");
            return "(function(){\n" +
                "if (window._ssRoute) return;\n" +
                "var rules = {}; try { rules = JSON.parse(" + rules + ") || {}; } catch (e) {}\n" +
                "var lists = { 'email-code': rules.codePhrases, 'another-way': rules.anotherWayPhrases,\n" +
                "  'use-password': rules.usePasswordPhrases, 'more-options': rules.moreOptionsPhrases };\n" +
                "var reported = {};\n" +
                "function norm(s) { return (s || '').replace(/\\s+/g, ' ').trim().toLowerCase(); }\n" +
                "function textOf(el) { return norm(el.innerText || el.value || el.getAttribute('aria-label')); }\n" +
                "function choices() {\n" +
                "  var all = document.querySelectorAll('button, a, [role=\"button\"], [role=\"link\"], input[type=\"submit\"], input[type=\"button\"]');\n" +
                "  var out = [];\n" +
                "  for (var i = 0; i < all.length; i++) { var r = all[i].getBoundingClientRect(); if (r.width > 0 && r.height > 0 && textOf(all[i])) out.push(all[i]); }\n" +
                "  return out;\n" +
                "}\n" +
                "function match(els, action) {\n" +
                "  var phrases = lists[action] || [];\n" +
                "  for (var i = 0; i < els.length; i++) {\n" +
                "    var t = textOf(els[i]);\n" +
                "    for (var j = 0; j < phrases.length; j++) if (t.indexOf(norm(phrases[j])) !== -1) return els[i];\n" +
                "    if (action === 'email-code' && rules.emailMatch && /\\S@\\S/.test(t)) return els[i];\n" +
                "  }\n" +
                "  return null;\n" +
                "}\n" +
                "window._ssRoute = function() {\n" +
                "  var els = choices(), order = rules.priority || [];\n" +
                "  for (var i = 0; i < order.length; i++) {\n" +
                "    var el = match(els, order[i]);\n" +
                "    if (el) { if (!el.__ssClicked) { el.__ssClicked = true; el.click(); } return true; }\n" +
                "  }\n" +
                "  var texts = els.map(textOf).slice(0, 12).join('|');\n" +
                "  var key = location.pathname + '#' + texts;\n" +
                "  if (texts && !reported[key] && window.chrome && window.chrome.webview) {\n" +
                "    reported[key] = true;\n" +
                "    window.chrome.webview.postMessage('SSMISS:' + texts.substring(0, 500));\n" +
                "  }\n" +
                "  return false;\n" +
                "};\n" +
                "})();";
        }
    }
}
