using System.Text.RegularExpressions;
using System.Linq;
using System.Text;
namespace ValriNor.Core;

/// <summary>
/// Deterministic cleanup and validation independent of the user's output language.
/// </summary>
public static class LocalText{
 const string Han=@"\u3006\u3007\u3021-\u3029\u3038-\u303A\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFA6D\uFA70-\uFAD9";
 internal static readonly HashSet<string> KeptDoubles=new(["had","that","very","so","really","no","too","much","yes","bye","ha"]);
 /// <summary>
 /// Matches whole tokens only. For example "Ummm", "Hmm" and "Errm" match, but "Um-hum" does not.
 /// </summary>
 static readonly Regex FillerWord=TextUnicode.Re(@"^(?:[Uu]u*m+|[Uu]u*h+|[Uu]hm|[Ee]e*r+m*|[Hh]mm+|[Mm]m+|[Aa]h+)$");
 internal static readonly string[] ChineseStutters=["我觉得","我们","你们","他们","这个","那个","就是","然后","所以","但是","因为","如果","我","你","他","她","它","这","那"];
 /// <summary>
 /// Removes "那个" or "这个" at the start of a clause. It is removed only when a comma, a space or a
 /// following pronoun shows it is a filler, so "那个人" stays as written.
 /// </summary>
 internal static readonly Regex LeadingChineseFillers=TextUnicode.Re(@"(?:^|(?<=[，。！？；：,.!?;:]))\s*(?:那个|这个)+(?:[，,]\s*|\s+|(?=我|你|他|她|咱|大家))");
 public static bool IsEmptyOrHesitationOnly(string? text,IEnumerable<string>? languages=null)=>languages==null?IsEmptyOrHesitationOnlyLegacy(text):
  CleanupLanguagePolicy.PermitsWordRemoval(text,languages)&&IsEmptyOrHesitationOnlyLegacy(text);
 /// <summary>
 /// Text with a protected literal never counts as hesitation-only, even when its prose is all
 /// fillers.
 /// </summary>
 static bool IsEmptyOrHesitationOnlyLegacy(string? text)=>string.IsNullOrWhiteSpace(text)||TextLiterals.Ranges(text).Count==0&&Regex.IsMatch(text,@"(?i)\A[\s,，.。;；]*(?:(?:um|uh|uhm|umm|erm|hmm|嗯+|呃+)(?:[\s,，.。;；]+|$))+\z");
 /// <summary>
 /// After a number, an all-'m' token is kept because it may be a unit. For example "5 mm" stays as
 /// written.
 /// </summary>
 public static bool IsFillerSound(string word,bool afterNumber=false)=>FillerWord.IsMatch(word)&&(!afterNumber||!word.ToLowerInvariant().All(c=>c=='m'));
 public static string PreserveLiterals(string text,Func<string,string> transform)=>TextLiterals.Preserve(text,transform);
 /// <summary>
 /// Terminal targets are not capitalised. Notes and documents keep the stricter literal punctuation
 /// spacing.
 /// </summary>
 public static string Clean(string raw,AppCategory category,bool cjkSpacing=true,IEnumerable<string>? languages=null)=>Light(raw,cjkSpacing,category is not AppCategory.Terminal,category is AppCategory.Documents,false,languages);
 public static string Light(string raw,bool cjkSpacing=true,bool capitalize=true,bool literal=false,bool polish=false,IEnumerable<string>? languages=null)
 {
  // Language-local words are not language-independent noise. Japanese `ka`,
  // Cantonese `mm`, Chinese `eng` and similar tokens can be ordinary text; only
  // their audio rendering is forbidden here. A named transcription-only policy
  // gets a raw passthrough plus mechanical spacing/punctuation normalization.
  // Unnamed targets keep the historical multilingual cleanup shape for source
  // compatibility rather than guessing an IANA language from the transcript.
  if(!CleanupLanguagePolicy.PermitsWordRemoval(raw,languages))return Normalize(raw,cjkSpacing,literal);
  return TextLiterals.Preserve(TextLiterals.FormatSpokenAddresses(raw),part=>{
   // "Mm" directly after a digit is kept, so "5 mm" survives while "mm, okay" loses its filler.
   var text=TextUnicode.Replace(polish?MeaningGuard.ResolveValueCorrections(part):part,@"(?<![\p{L}\p{N}'’-])(?:[Uu]u*m+|[Uu]u*h+|[Uu]hm|[Ee]e*r+m*|[Hh]mm+|(?<![0-9][ \t]?)[Mm]m+|[Aa]h+)(?![\p{L}\p{N}'’-])[,，]?\s*","");
   text=TextUnicode.Replace(text,@"(?i)(?<![\p{L}\p{N}])you know[,，]\s*","");
   text=TextUnicode.Replace(text,@"(?im)(^|[.!?。！？][ \t]+)[ \t]*i mean[,，][ \t]*","$1");
   text=TextUnicode.Replace(text,@"(?:嗯+|呃+)[，,]?\s*|(?<![\u3006\u3007\u3021-\u3029\u3038-\u303A\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFA6D\uFA70-\uFAD9])额+(?![\u3006\u3007\u3021-\u3029\u3038-\u303A\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFA6D\uFA70-\uFAD9])[，,]?\s*","");
   text=LeadingChineseFillers.Replace(text,"");
   text=TextUnicode.Replace(text,@"(?:^|(?<=[，。！？；：,.!?;:]))\s*(?:就是说|就是|然后)[，,]\s*","");
   // Collapses repeated single words, for example "the the" becomes "the". Words in the
   // KeptDoubles list, such as "very very", stay because the repeat is meant.
   text=TextUnicode.Replace(text,@"(?i)\b(?!(?:had|that|very|so|really|no|too|much|yes|bye|ha)\b)(\p{L}{2,}(?:['’]\p{L}+)?)(?:[,，]?\s+\1\b)+","$1");
   // Collapses repeated phrases of two to four words. This runs after the single-word pass, so
   // single-word doubles are already handled.
   text=TextUnicode.Replace(text,@"(?i)\b((?:\p{L}+(?:['’]\p{L}+)?\s+){1,3}\p{L}+(?:['’]\p{L}+)?)(?:[,，]?\s+\1\b)+","$1");
   text=TextUnicode.Replace(text,@"(我觉得|我们|你们|他们|这个|那个|就是|然后|所以|但是|因为|如果)(?:[，,]?\s*\1)+","$1");
   text=TextUnicode.Replace(text,@"(?:^|(?<=[\s，。！？；：、,.!?;:]))([我你他她它这那])(?:[，,]?\s*\1)+","$1");
   // Collapses one to four Han characters repeated after a comma or space. The repeat must not run
   // into more Han text, so "谢谢" and similar words written without a gap are untouched.
   text=TextUnicode.Replace(text,@"([\u3006\u3007\u3021-\u3029\u3038-\u303A\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFA6D\uFA70-\uFAD9]{1,4})(?:(?:[，,]\s*|\s+)\1(?![\u3006\u3007\u3021-\u3029\u3038-\u303A\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFA6D\uFA70-\uFAD9]))+","$1");
   // "Okay, so the review is here" -> "Okay, the review is here": treat "so"
   // as an uncertain English connector unless it is the start of an idiom.
   // Do not require another comma: "Okay, so because..." must also lose the
   // bare connector while remaining conservative for "so far/much/that...".
   //
   // This is opt-in for FullFallback only. Clean is the
   // conservative invariant and the same spelling can be meaningful in another
   // target language, so the ordinary transcript cleanup must not perform this
   // rewrite mechanically.
   if(polish)text=TextUnicode.Replace(text,@"(?im)^([ \t]*)(?:(?:okay|ok|alright|all right)[,.]?[ \t]+)?so\b[,.]?[ \t]+(?!(?:far|much|many|that|what|long|to|too|very|on)\b)(?=\S)","$1");
   text=NormalizeUnprotected(text,cjkSpacing,literal);
   return capitalize?Capitalize(text):text;
  });
 }
 public static string FullFallback(string raw,AppCategory category,bool cjkSpacing=true,IEnumerable<string>? languages=null)=>Light(raw,cjkSpacing,category is not AppCategory.Terminal,category is AppCategory.Documents,true,languages);
 public static bool HasIMeanMarker(string text)=>TextUnicode.Re(@"(?i)(?<![\p{L}\p{N}])i mean[,，]").IsMatch(text);
 public static string Presentation(string text,bool cjkSpacing=true)=>TextLiterals.Preserve(TextLiterals.FormatSpokenAddresses(text),part=>Capitalize(NormalizeUnprotected(part,cjkSpacing,false)));
 public static string Normalize(string text,bool cjkSpacing=true,bool literal=false,bool polish=false)=>TextLiterals.Preserve(TextLiterals.FormatSpokenAddresses(text),part=>NormalizeUnprotected(part,cjkSpacing,literal));
 static string NormalizeUnprotected(string text,bool cjkSpacing,bool literal)
 {
  // NFKC is for comparison and vocabulary identity. The public insertion path
  // is NFC-only and must not compatibility-fold user-visible text.
  string t=TextLiterals.NormalizeChinese(text).Replace("\r\n","\n",StringComparison.Ordinal);
  t=TextUnicode.Replace(t,@"(?<=[\u3006\u3007\u3021-\u3029\u3038-\u303A\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFA6D\uFA70-\uFAD9])[ \t]+(?=[\u3006\u3007\u3021-\u3029\u3038-\u303A\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFA6D\uFA70-\uFAD9])","");
  // Removes space before closing full-width punctuation and after opening full-width punctuation.
  t=TextUnicode.Replace(t,@"\s+([，。！？、；：）」』”])","$1");t=TextUnicode.Replace(t,@"([（「『“])\s+","$1");
  t=TextUnicode.Replace(t,@"(?<=[，。！？、；：])[ \t]+(?=[\u3006\u3007\u3021-\u3029\u3038-\u303A\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFA6D\uFA70-\uFAD9\p{L}\p{N}])","");
  // International punctuation is deliberately not spelling normalization.
  // CLDR/ICU attaches U+00A0 before ; : ! ?; comma/full stop are ordinary
  // left-hugging spaces. The required cross-locale vector is
  // "Bonjour ! Où es-tu ? C'est fini." -> same string with U+00A0 before ! and ?.
  if(LooksFrench(t))
  {
   // Puts one space before ! ? ; : in French text, following the spacing rule given above.
   t=TextUnicode.Replace(t,@"[ \t\u00A0\u202F]+([!?;:])(?=\s|$)"," $1");
   // In literal mode only spaces before commas are removed, so a spoken " ." stays as dictated.
   t=TextUnicode.Replace(t,literal?@"\s+(,)(?=\s|$)":@"\s+([,.])(?=\s|$)","$1");
  }
  else t=TextUnicode.Replace(t,literal?@"\s+([,!?;:])(?=\s|$)":@"\s+([,.!?;:])(?=\s|$)","$1");
  // UAX #14: the default boundary around Chinese punctuation is no break.
  // Both transcript polish and deterministic Light use this single place, so
  // Chinese text does not depend on whether the local cleanup ran.
  if(cjkSpacing){t=TextUnicode.Replace(t,@"(?<=[\u3006\u3007\u3021-\u3029\u3038-\u303A\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFA6D\uFA70-\uFAD9])(?=[A-Za-z0-9])"," ");
    t=TextUnicode.Replace(t,@"(?<=[A-Za-z0-9%])(?=[\u3006\u3007\u3021-\u3029\u3038-\u303A\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFA6D\uFA70-\uFAD9])"," ");}
  t=TextUnicode.Replace(t,@"[ \t]{2,}"," ");
  // Trims each line and the whole text, so a blank line is kept as an empty line.
  return string.Join("\n",t.Split('\n').Select(x=>x.Trim())).Trim();
 }
 static readonly HashSet<string> FrenchWords=new(["je","tu","il","nous","vous","ils","elle","elles","est","et","le","la","les","des","du","au","aux","une","pour","avec","pas","dans","cette","mais","sont","merci","bonjour","salut","oui","très","qui","que","votre","notre","vos","nos","ça","à","être","peux","faut","quand","où","sur"]);
 static readonly HashSet<string> EnglishWords=new(["the","and","is","are","to","of","you","it","that","this","we","i","can","for","with","on","not","be","have","do","what","my","your","will","should","please","just","so","but","if","in","at","was","me","a","an","they","it's","i'm","don't"]);
 public static bool LooksFrench(string text)
 {
  int fr=0,en=0;
  foreach(Match match in Regex.Matches(text.ToLowerInvariant().Replace('’','\''),@"[\p{L}']+"))
  {
   string word=match.Value;int apostrophe=word.IndexOf('\'');
   // Elided forms count as French. For example "l'ami" and "qu'il" each add to fr.
   if(FrenchWords.Contains(word)||apostrophe>0&&word.Length>2&&new[]{"l","d","j","c","qu","n","s","m","t"}.Contains(word[..apostrophe]))fr++;
   if(EnglishWords.Contains(word))en++;
  }
  // French wins only with more French words than English words and either at least three French
  // words or no English words at all. For example, "merci" alone counts as French.
  return fr>en&&(fr>=3||en==0);
 }
 public static string Capitalize(string text)
 {
  var builder=new StringBuilder();bool start=true;
  foreach(var rune in text.EnumerateRunes())
  {
   // Only ASCII letters are uppercased, so accented and non-Latin first letters keep their case.
   if(start&&rune.IsAscii&&Rune.IsLetter(rune)){builder.Append(Rune.ToUpperInvariant(rune));start=false;}
   else{builder.Append(rune);if(rune.Value is '\n'or'.'or'!'or'?')start=true;else if(!Rune.IsWhiteSpace(rune)&&rune.Value is not('"'or'\''or'('or'“'))start=false;}
  }
  return builder.ToString();
 }
 public static string StraightQuotes(string text)=>text.Replace('‘','\'').Replace('’','\'').Replace('“','"').Replace('”','"');
 /// <summary>
 /// Quotes are straightened unless the target is a notes, document or assistant app, or the
 /// transcript already used curly quotes, or the text contains Han.
 /// </summary>
 public static string FinalQuotes(string text,string transcript,AppCategory category)=>category is AppCategory.Documents or AppCategory.AiAssistant||!transcript.Any(c=>"‘’“”".Contains(c))&&!TextUnicode.HasHan(text)?StraightQuotes(text):text;
 public static bool HasAdjacentRepeat(string text)
 {string p=TextLiterals.Prose(text);return Regex.IsMatch(p,@"(?i)\b(\p{L}{2,}(?:['’]\p{L}+)?)(?:[,，]?\s+\1\b)+")||TextUnicode.Re(@"([\u3006\u3007\u3021-\u3029\u3038-\u303A\u3400-\u4DBF\u4E00-\u9FFF\uF900-\uFA6D\uFA70-\uFAD9]{2,4})[，,]?\1").IsMatch(p);}
 public static bool CleanShort(string text,AppCategory category)=>TextPolicy.TokenEstimate(text)<=15&&!TextPolicy.NeedsRewrite(text,category,true,true);
 public static bool SameWords(string original,string candidate)=>NearVerbatim.Tokens(original).Select(t=>t.Text).SequenceEqual(NearVerbatim.Tokens(candidate).Select(t=>t.Text));
}
