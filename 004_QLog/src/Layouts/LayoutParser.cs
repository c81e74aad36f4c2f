using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace QLog.Layouts
{
    /// <summary>
    /// A file layout parser that returns a list of LayoutRenderer instances
    /// </summary>
    internal class LayoutParser
    {
        /// <summary>
        /// Parses a layout string that contains optional Layout statements
        /// for tags
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        static internal List<LayoutRenderer> Parse(string expression) {
            // Returns null when parsing throws, not an empty list.
            List<LayoutRenderer> elements = null;
            try {

                // 1. Handle escaped curly braces and colon
                expression = Escape(expression);

                // 2. Parse the full expression into elements, tokens and escapes
                elements = ParseExpression(expression);

            } catch {}

            return elements;
        }  

        /// <summary>
        /// Handle escaped curly brackets
        /// </summary>
        /// <param name="text"></param>
        /// <param name="escape"></param>
        /// <returns></returns>
        static string Escape(string text, bool escape = true)
        {
            if (escape) {
                // escape characters:
                // \{ = 0xEE7B
                // \} = 0xEE7D
                // \: = 0xEE3A  // map to :                
                text = text.Replace(@"\{", "\uEE7B");
                text = text.Replace(@"\}", "\uEE7D");
                text = text.Replace(@"\:", "\uEE3A"); // map to :
                text = text.Replace(@"\,", "\uEE2C"); // map to ,
            }
            else {
                // unescape
                text = text.Replace("\uEE7B", "{");
                text = text.Replace("\uEE7D", "}");
                text = text.Replace("\uEE3A", ":");
                text = text.Replace("\uEE2C", ",");
            }

            return text;
        }
        /// <summary>
        /// A balancing group: each nested {$ pushes onto "open" and each } pops it. (?(open)(?!))
        /// fails while any nested element is still open, so a match spans one whole top-level
        /// {$...}.
        /// </summary>
        static Regex ExpressionRegex = new Regex(@"
                \{\$
                (?: [^\{\}] | \{[^\$] | (?<open> \{\$ ) | (?<sub-open> \} ) )+
                (?(open)(?!))
                \}", RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
        /// <summary>
        /// Parses an expression into a list of expressions and/or statements
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        static List<LayoutRenderer> ParseExpression(string expression) {
            List<LayoutRenderer> elements = new List<LayoutRenderer>();

            if(expression.Contains("{$")) {
                var hits = ExpressionRegex.Matches(expression);                
                if (hits.Count > 0) {
                    int lastPos = 0;
                    foreach (Match m in hits) {                        
                        if (m.Index > lastPos) {
                            var text = expression.Substring(lastPos,m.Index - lastPos);
                            elements.Add(new LayoutRenderer(Escape(text,false)));
                            // Same as setting lastPos to m.Index, because the text runs from
                            // lastPos up to the match.
                            lastPos += text.Length;
                        }
                        
                        var el = ParseElement(m.Value);
                        elements.Add(el);
                        lastPos += m.Value.Length;
                    }

                    if (lastPos < expression.Length)
                        elements.Add(new LayoutRenderer( Escape( expression.Substring(lastPos),false) ));
                }
            } else {
                // no curly brackets - just parse the whole expression
                elements.Add(new LayoutRenderer( Escape(expression,false)));
                return elements;
            }
            return elements;
        }


        /// <summary>
        /// Parses the element into an instance
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        static LayoutRenderer ParseElement(string element) {
            // Strips the leading "{$" and the trailing "}", e.g. "{$date,HH}" becomes "date,HH".
            element = element.Substring(2, element.Length - 3);
            
            var parts = balancedSplit(element, ',');
            
            // Arguments past the third are ignored. Missing ones become empty strings.
            var op = parts.Count > 0 ? parts[0] : "???";
            var arg1 = parts.Count > 1 ? parts[1] : "";
            var arg2 = parts.Count > 2 ? parts[2] : "";
            var arg3 = parts.Count > 3 ? parts[3] : "";

            // check for curly brackets in params
            var parsedArg1 = arg1.Contains("{$") ? ParseExpression(arg1) : null;
            var parsedArg2 = arg2.Contains("{$") ? ParseExpression(arg2) : null;
            var parsedArg3 = arg3.Contains("{$") ? ParseExpression(arg3) : null;


            LayoutOpcode opcode;
            if ( Enum.TryParse<LayoutOpcode>(op,true, out opcode))  {   
                return new LayoutRenderer(opcode,arg1,arg2, arg3,parsedArg1, parsedArg2, parsedArg3);
            }    
            else
                return new LayoutRenderer("[invalid layout '" + Escape(op,false) + "']");        
        }


        /// <summary>
        /// Splits on the splitter only where no {$ is open, e.g. "a,{$x,y},b" gives "a", "{$x,y}",
        /// "b". If the braces never balance, the rest goes into the last part.
        /// </summary>
        static List<string> balancedSplit(string text, char splitter)
        {
            List<string> parts = new List<string>();
            var terms = text.Split(splitter);
            int openCount = 0;
            var part = "";
            for (int i = 0; i < terms.Length; i++)
            {
                // The splitter is prepended and trimmed later to put back commas inside nested
                // elements. TrimStart also removes a leading empty term, so ",a" gives just "a".
                part += $"{splitter}{terms[i]}";
                openCount += Regex.Split(terms[i], @"\{\$").Length - 1;
                openCount -= Regex.Split(terms[i], @"\}").Length - 1;
                if (openCount == 0)
                {
                    parts.Add(part.TrimStart(new char[] {splitter}));
                    part = "";
                }
            }
            if (part != "")
                parts.Add(part.TrimStart(new char[]{ splitter}));

            return parts;
        }
        
    }
}
