/*
 * Turns free task text into local rule-based suggestions: an importance score, a list of helper
 * tools with button labels, and a budget evaluated by a small decimal expression parser.
 * TaskToolRules is the entry point. Its Budget first looks for a purchase with a quantity and a
 * matching unit price, and when no such price is found it falls back to
 * LegacyTaskToolRules.Budget. Both evaluate their expression with LocalCalculator.Try. Matching
 * uses regular expressions over Chinese keywords, and negating phrases can cancel a tool or lower
 * a score.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Norvetra
{
    public class TaskBudget
    {
        public string Expression = "";
        public decimal Result;
        public string Unit = "";
        public string Describe()
        {
            // Drops trailing zeros without exponent form, in the invariant culture. Example:
            // expression "3 × 35", result 105 and unit 元 read "3 × 35 = 105 元".
            return Expression + " = " + Result.ToString("0.############################", CultureInfo.InvariantCulture) + (Unit.Length == 0 ? "" : " " + Unit);
        }
    }

    static class LegacyTaskToolRules
    {
        /// <summary>
        /// Negative wording is tested first, so "不重要" gives -1 even though it contains "重要"; strong
        /// wording gives 2, plain importance 1, anything else -1.
        /// </summary>
        internal static int Importance(string text) { return text != null && Regex.IsMatch(text, "不重要|不紧急|无需优先") ? -1 : text != null && Regex.IsMatch(text, "很重要|非常重要|紧急|必须完成|最高优先") ? 2 : text != null && Regex.IsMatch(text, "重要|优先处理") ? 1 : -1; }
        internal static List<string> Recommend(string text)
        {
            text = text ?? "";
            var tools = new List<string>();
            TaskBudget budget;
            if (Budget(text, out budget)) tools.Add("计算器");
            // Travel wording brings both map and weather; weather wording alone adds only weather.
            if (Regex.IsMatch(text, "拜访|出门|出差|取件|去.+(开会|办公室|机场|车站)|路线"))
            {
                tools.Add("地图");
                tools.Add("天气");
            }
            else if (Regex.IsMatch(text, "天气|下雨|气温")) tools.Add("天气");
            if (Regex.IsMatch(text, "写.+(汇报|报告|方案|文案|总结)|提纲|整理思路|拆分步骤|生成图片")) tools.Add("AI");
            if (Regex.IsMatch(text, "核对|校对|检查.+(表|资料)|预计.+(小时|分钟)"))
            {
                tools.Add("资料");
                tools.Add("计时");
            }
            return tools;
        }
        internal static bool Budget(string text, out TaskBudget budget)
        {
            budget = null;
            if (Regex.IsMatch(text ?? "", "大概|大约|约莫|差不多")) return false;
            // Require procurement/purchase wording; never infer arithmetic from an unrelated number pair.
            var explicitBudget = Regex.Match(text ?? "", @"(?:买|采购)\s*(\d+(?:\.\d+)?)\s*[^\d，,。]{0,12}[，,\s]*(?:每个|每件|每份|单价)\s*(\d+(?:\.\d+)?)\s*(元|块)?");
            // Needs a quantity, up to twelve non-digit characters, a per-item marker and a price.
            // Example: "买3个，每个5元" gives "3 × 5".
            string expression = explicitBudget.Success ? explicitBudget.Groups[1].Value + " × " + explicitBudget.Groups[2].Value : "";
            if (!explicitBudget.Success)
            {
                // Fallback for a written expression. Its first operator must be ×, *, + or ÷, and
                // it may not start right after a digit or slash, so "3/4" or "3-4" on its own is
                // not taken; later operators may also be / and -.
                var explicitExpression = Regex.Match(text ?? "", @"(?<![\d/])\d+(?:\.\d+)?\s*[×*+÷]\s*\d+(?:\.\d+)?(?:\s*[×*+÷/-]\s*\d+(?:\.\d+)?)*");
                if (explicitExpression.Success) expression = explicitExpression.Value;
            }
            decimal value;
            string error;
            if (expression.Length == 0 || !LocalCalculator.Try(expression, out value, out error)) return false;
            // The unit is 元 whenever 元 or 块 appears anywhere in the text, not only beside the
            // price.
            budget = new TaskBudget { Expression = expression, Result = value, Unit = Regex.IsMatch(text ?? "", "元|块") ? "元" : "" };
            return true;
        }
    }

    /// <summary>
    /// Recursive-descent evaluator over decimal: Sum handles + and -, Product handles * and /, and
    /// Value handles signs, parentheses, numbers and a trailing %, so multiplication binds tighter
    /// than addition. pos is the read position all of them share, and an instance serves one
    /// expression.
    /// </summary>
    sealed class LocalCalculator
    {
        string input;
        int pos;
        int depth;
        LocalCalculator(string expression)
        {
            // Unicode ×, ÷ and minus become ASCII, so each operator is checked as a single
            // character.
            input = expression.Replace("×", "*").Replace("÷", "/").Replace("−", "-");
        }
        void Spaces() { while (pos < input.Length && char.IsWhiteSpace(input[pos])) pos++; }
        bool Take(char c)
        {
            Spaces();
            if (pos < input.Length && input[pos] == c)
            {
                pos++;
                return true;
            }
            return false;
        }
        decimal Sum()
        {
            decimal value = Product();
            while (true)
            {
                if (Take('+')) value += Product();
                else if (Take('-')) value -= Product();
                else return value;
            }
        }
        decimal Product()
        {
            decimal value = Value();
            while (true)
            {
                if (Take('*')) value *= Value();
                else if (Take('/')) value /= Value();
                else return value;
            }
        }
        decimal Value()
        {
            // depth counts nested Value calls from parentheses and stacked signs, and the 33rd
            // level throws to bound recursion. It is not restored on a throw, and Try discards the
            // instance anyway.
            if (++depth > 32) throw new FormatException();
            decimal value;
            if (Take('+')) value = Value();
            else if (Take('-')) value = -Value();
            else if (Take('('))
            {
                value = Sum();
                if (!Take(')')) throw new FormatException();
            }
            else
            {
                Spaces();
                int start = pos;
                // Reject grouping symbols and scientific notation.
                while (pos < input.Length && (char.IsDigit(input[pos]) || input[pos] == '.')) pos++;
                // Digits and dots are read as one token, so "1.2.3" fails to parse instead of
                // splitting into numbers.
                if (start == pos || !decimal.TryParse(input.Substring(start, pos - start), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)) throw new FormatException();
            }
            // A percent sign divides the value just read by 100. Example: "200 * 5%" gives 200 ×
            // 0.05 = 10.
            if (Take('%')) value /= 100;
            depth--;
            return value;
        }
        internal static bool Try(string expression, out decimal value, out string error)
        {
            value = 0;
            error = "";
            try
            {
                if (string.IsNullOrWhiteSpace(expression) || expression.Length > 256) throw new FormatException();
                var calculator = new LocalCalculator(expression);
                value = calculator.Sum();
                calculator.Spaces();
                // Leftover text, such as "2 3" or an unmatched ")", means the whole input was not
                // one expression.
                if (calculator.pos != calculator.input.Length) throw new FormatException();
                return true;
            }
            catch (DivideByZeroException)
            {
                // Decimal division by zero throws, so a zero divisor ends here and value stays 0.
                error = "不能除以零";
            }
            catch (OverflowException)
            {
                error = "数值超出计算范围";
            }
            catch (FormatException)
            {
                error = "请输入有效算式；百分比按数值除以100计算";
            }
            return false;
        }
    }

    /// <summary>Deterministic, local-only routing for the previewed task tools.</summary>
    static class TaskToolRules
    {
        internal static int Importance(string text) { return TaskImportance.Predict(text); }

        static bool Has(string text, string pattern) { return Regex.IsMatch(text, pattern); }
        /// <summary>
        /// Treats 千克 as 公斤 and 块 as 元; other units compare as written.
        /// </summary>
        static string Unit(string value) { return value == "千克" ? "公斤" : value == "块" ? "元" : value; }
        internal static bool Budget(string text, out TaskBudget budget)
        {
            budget = null;
            text = text ?? "";
            // Approximate or refused purchases give no budget, and the legacy patterns are not
            // tried.
            if (Has(text, "大概|大约|约莫|差不多|不买|不用买|无需采购")) return false;
            // Only an explicit same-item quantity/unit and unit price can become a calculator shortcut.
            Match procurement = Regex.Match(text, @"(?:买|采购|购入|购买)\s*(\d+(?:\.\d+)?)\s*(公斤|千克|斤|克|个|件|份|盒|箱|米|升|瓶|袋)?[^\d，,。]{0,20}[，,\s]+(.*)");
            // The pattern needs a quantity with an optional unit, up to twenty non-digit
            // characters and a separator; the rest of the text is then searched for the price.
            if (procurement.Success)
            {
                string source = procurement.Groups[3].Value;
                // Two price forms are tried: price, 元 or 块, then 一, 每 or / and a unit; failing
                // that, 每, a unit, a price and an optional 元 or 块.
                Match unitPrice = Regex.Match(source, @"(\d+(?:\.\d+)?)\s*(元|块)\s*(?:一|每|/)\s*(公斤|千克|斤|克|个|件|份|盒|箱|米|升|瓶|袋)") ;
                if (!unitPrice.Success) unitPrice = Regex.Match(source, @"每\s*(公斤|千克|斤|克|个|件|份|盒|箱|米|升|瓶|袋)\s*(\d+(?:\.\d+)?)\s*(元|块)?");
                if (unitPrice.Success)
                {
                    // In "每公斤/斤/元" the first number is the shared price;
                    // in "每件3元" the number immediately after the unit is it.
                    bool firstIsPrice = unitPrice.Groups[1].Value.All(char.IsDigit) || unitPrice.Groups[1].Value.Contains(".");
                    // firstIsPrice is true only for the first form, where group 1 is the number;
                    // in the second form group 1 is a unit word and the groups swap. Example:
                    // "买3公斤牛肉，35元一公斤" gives "3 × 35" = 105 元; "买5件，每件30元" gives "5 × 30" = 150 元.
                    string priceUnit = firstIsPrice ? unitPrice.Groups[3].Value : unitPrice.Groups[1].Value;
                    string priceValue = firstIsPrice ? unitPrice.Groups[1].Value : unitPrice.Groups[2].Value;
                    // A missing quantity unit, or a mismatch such as 斤 against 公斤, returns false
                    // below without trying the legacy patterns.
                    string quantityUnit = procurement.Groups[2].Value;
                    // Refuse silently converting incompatible units instead of
                    // returning a misleading budget.
                    if (quantityUnit.Length == 0 || Unit(quantityUnit) != Unit(priceUnit)) return false;
                    string expression = procurement.Groups[1].Value + " × " + priceValue;
                    decimal value;
                    string error;
                    if (!LocalCalculator.Try(expression, out value, out error)) return false;
                    // The unit is 元 only when the price carried 元 or 块; the second form may leave
                    // it out and gives a budget with no unit.
                    budget = new TaskBudget { Expression = expression, Result = value, Unit = (firstIsPrice ? unitPrice.Groups[2].Value : unitPrice.Groups[3].Value).Length == 0 ? "" : "元" };
                    return true;
                }
            }
            return LegacyTaskToolRules.Budget(text, out budget);
        }

        /// <summary>
        /// True only with a writing, analysis, translation or planning cue and none of the opt-out
        /// phrases. For example, "已有提纲，写报告" is excluded.
        /// </summary>
        internal static bool ExplicitAi(string text) { return Has(text ?? "", "写.*(汇报|报告|方案|文案|总结|周报|邮件)|整理.*(纪要|要点|思路)|翻译|构思|分析|比较.*报价|拆解|拆分步骤|规划.+步骤|提纲|生成图片") && !Has(text ?? "", "已有提纲|不用AI|不需要AI|无需AI|只需提交|仅提交|提交.+(汇报|报告)"); }

        internal static List<string> Recommend(string text)
        {
            text = text ?? "";
            List<string> tools = new List<string>();
            TaskBudget budget;
            // The calculator is offered for a computable budget or for money and purchase wording
            // alone; the refusals on the next line override both.
            bool calculation = Budget(text, out budget) || Has(text, "预算|费用|报销|分摊|报价|比价|算账|算帐|AA|[Aa][Aa]|采购|置办|购买|买.*(牛肉|日用品|文件盒|用品|东西|菜|礼物|年货)|计算|算一下|算一算|换算");
            if (Has(text, "不用计算|无需计算|不需计算|不买|不用买|无需采购")) calculation = false;
            bool map = Has(text, "去.*(医院|超市|市场|公园|饭店|餐厅|商场|学校|办公室|机场|车站|开会|复查|客户|公司|杭州|北京|上海)|拜访|取快递|取件|送货|接孩子|接送|出差|出门|路线");
            if (Has(text, "线上|网上|视频会议|视频拜访|视频见面|电话会议|远程|不用出门|不出门|无需出行")) map = false;
            bool weather = Has(text, "天气|下雨|气温|晾.*(衣|被)|晾晒|露营|户外|登山|徒步|跑步|出差|异地");
            if (Has(text, "不用查天气|无需天气|不看天气|室内跑步")) weather = false;
            bool ai = ExplicitAi(text);
            bool files = Has(text, "核对|校对|会议|拜访|阅读|编辑|修改|提交|资料|文件|表格|工资表|报销|合同|纪要|报告|汇报|报价|申请材料");
            bool clock = Has(text, "专注|练琴|练习|看书|阅读|预计.+(小时|分钟)|核对.+(工资|表)|计时");
            // Outdoor activities put weather first. With a destination the map follows, and
            // weather is added only if missing. Example: "周末去公园跑步" gives 天气 then 地图.
            if (weather && Has(text, "露营|晾|户外|跑步|登山|徒步")) tools.Add("天气");
            if (map) { tools.Add("地图"); if (!tools.Contains("天气")) tools.Add("天气"); }
            else if (weather && !tools.Contains("天气")) tools.Add("天气");
            if (calculation) tools.Add("计算器");
            if (ai) tools.Add("AI");
            if (clock) tools.Add("计时");
            if (files) tools.Add("资料");
            bool hasAction = false;
            foreach (string tool in tools) if (tool != "资料") { hasAction = true; break; }
            // When only files were found, or nothing, AI goes first unless the text declines it;
            // empty text therefore gives just AI.
            if (!hasAction && !Has(text, "不用AI|不需要AI|无需AI"))
                tools.Insert(0, "AI");
            return tools;
        }

        internal static string Label(string tool, string text, TaskBudget budget, bool combined)
        {
            text = text ?? "";
            if (tool == "计算器") return "计算器";
            if (tool == "地图") return combined ? "查看路线与天气" : "查看路线";
            if (tool == "天气") return "查看天气";
            // Cues are checked in this order, so text with both 翻译 and 总结 gets the translation
            // label.
            if (tool == "AI") return Has(text, "翻译") ? "帮我翻译" : Has(text, "生成图片") ? "构思图片" : Has(text, "纪要|整理.+要点|总结") ? "整理要点" : Has(text, "拆解|拆分|规划.+步骤") ? "拆成步骤" : Has(text, "分析|比较") ? "比较分析" : Has(text, "写|汇报|报告|方案|提纲|构思") ? "帮我列提纲" : "AI辅助";
            if (tool == "资料") return "添加工作文件";
            return "开始计时";
        }

        /// <summary>
        /// The calculator's decimal result as a double; a failed expression gives false and 0.
        /// </summary>
        internal static bool TryCalculate(string expression, out double value)
        {
            decimal exact;
            string error;
            bool ok = LocalCalculator.Try(expression, out exact, out error);
            value = ok ? (double)exact : 0;
            return ok;
        }
        /// <summary>
        /// The budget keeps the exact decimal of the expression; null when it no longer calculates.
        /// </summary>
        internal static TaskBudget SaveBudget(string expression, double value, string unit)
        {
            decimal exact;
            string error;
            if (!LocalCalculator.Try(expression, out exact, out error)) return null;
            // Result is recomputed from the expression, so the saved figure matches the expression
            // text; the expression is stored trimmed.
            return new TaskBudget { Expression = (expression ?? "").Trim(), Result = exact, Unit = unit ?? "" };
        }
        internal static string LocationWaitingKind(string tool) { return tool == "天气" ? "城市" : "地点"; }
        internal static string WaitingStatus(string kind, int limit)
        {
            string text = "正在查找" + kind + "…";
            return text.Length > limit ? text.Substring(0, limit) : text;
        }
        internal static string CityResultStatus(int count, string error)
        {
            // An error wins over the count, so a failed lookup never reads as no city found.
            return !string.IsNullOrEmpty(error) ? "城市查询失败，修改名称或回车重试" : count == 0 ? "未找到城市，请修改名称重试" : "点击城市候选完成选择";
        }
        /// <summary>
        /// Looks the trimmed query up and reports the cities, the query and an error text (empty on
        /// success). A blank query reports an empty list without a lookup.
        /// </summary>
        internal static async void FindCities(string text, Func<string, System.Threading.Tasks.Task<List<WeatherCity>>> lookup, Action<List<WeatherCity>, string, string> done)
        {
            string query = (text ?? "").Trim();
            if (query.Length == 0) { done(new List<WeatherCity>(), query, ""); return; }
            List<WeatherCity> cities;
            // Any exception from the lookup is reported through done with its message, or a fixed
            // text when the message is empty; a null list becomes an empty one.
            try { cities = await lookup(query) ?? new List<WeatherCity>(); }
            catch (Exception e) { done(new List<WeatherCity>(), query, e.Message.Length == 0 ? "查询失败" : e.Message); return; }
            done(cities, query, "");
        }
    }

    static class ExternalToolLinks
    {
        internal static bool Safe(string value)
        {
            Uri uri;
            // Only absolute https links with a host and with no user name or password pass.
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" && uri.UserInfo.Length == 0 && !string.IsNullOrEmpty(uri.Host);
        }
        internal static string Map(string location, string provider, string city = null)
        {
            // One provider gets its fixed home page and the location is ignored. Otherwise the
            // trimmed location and optional city are escaped into a search link, so location must
            // be non-null there.
            return provider == "百度" ? "https://map.baidu.com/" : "https://uri.amap.com/search?keyword=" + Uri.EscapeDataString(location.Trim()) + (string.IsNullOrWhiteSpace(city) ? "" : "&city=" + Uri.EscapeDataString(city.Trim())) + "&view=map&src=norvetra&callnative=0";
        }
        internal static string Prompt(string title, string note)
        {
            return "我正在处理：" + title + "\n请根据这件事给出简洁、可执行的建议或提纲。缺少的信息请先提问，不要编造事实。" + (string.IsNullOrWhiteSpace(note) ? "" : "\n当前进展与下一步：" + note);
        }
    }

    /// <summary>Deterministic practical importance score: 0 ordinary, 1 important, 2 serious.</summary>
    static class TaskImportance
    {
        internal static int Predict(string text)
        {
            string value = text ?? "";
            if (Regex.IsMatch(value, "不重要|不用优先|无需优先|普通事项")) return 0;
            if (Regex.IsMatch(value, "很重要|非常重要|最高优先|重大事故|生产故障|数据丢失|安全事故")) return 2;
            // Level 1 covers explicit importance and commitments such as client visits, hospital
            // checks, pay, taxes, repayments, contracts and submissions; anything else gives 0.
            return Regex.IsMatch(value, "重要|优先处理|拜访客户|客户拜访|医院|复查|核对工资|发工资|缴税|报税|还款|签署合同|签合同|提交.*(项目|方案|申请|材料)|交付.*(项目|成果)") ? 1 : 0;
        }
        internal static string Reason(string text) { int value = Predict(text); return value == 2 ? "明确高重要性或重大后果线索" : value == 1 ? "正式承诺、健康安排、关键交付或财务责任线索" : "日常事务或缺少明确影响线索，预测普通"; }
    }
}
