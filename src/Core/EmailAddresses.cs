using System.Text.RegularExpressions;
using System.Text;
namespace ValriNor.Core;

/// <summary>
/// Finds existing email addresses so other passes can keep them unchanged, and rewrites spoken or
/// spelled addresses such as "a l e x at gmail dot com" into one lowercase address.
/// </summary>
public static class EmailAddresses{
 public const string RecognitionHint="Email addresses may be dictated letter by letter. Keep every letter and digit, including repeats. In a clearly dictated address, at/艾特 means @ and dot/点 means a dot; preserve plus tags, hyphens and underscores. Gmail is the provider name. Never guess missing characters or an unspoken domain.";
 public const string CleanupRule="Preserve existing email addresses character-for-character, including case, repeated characters, dots, plus tags and underscores. In an explicitly dictated email address, join individually spelled letters and render spoken at/艾特 as @ and dot/点 as . only when the full domain was spoken. Example: email is A L E X at gmail dot com → email is alex@gmail.com. Never infer missing letters, a provider or .com. Ordinary prose containing at, dot, or acronyms stays prose.";
 const string Atom=@"[A-Za-z0-9!#$%&'*+/=?^_`{|}~\-]+";
 static readonly Regex Address=TextUnicode.Re(@"(?<![A-Za-z0-9._%+\-])(?:"+Atom+@"(?:\."+Atom+@")*|""(?:[^""\\\r\n]|\\.)+"")@(?:[A-Za-z0-9](?:[A-Za-z0-9\-]*[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9\-]*[A-Za-z0-9])?)+|\[[^\]\r\n]+\])(?![A-Za-z0-9_@\-])");
 /// <summary>
 /// Keeps only matches within 254 UTF-8 bytes overall and 64 bytes before the last '@', so an
 /// over-long run of address characters is not reported as an address.
 /// </summary>
 public static List<TextSpan> Ranges(string text)=>[.. Address.Matches(text).Where(m=>System.Text.Encoding.UTF8.GetByteCount(m.Value)<=254&&System.Text.Encoding.UTF8.GetByteCount(m.Value[..m.Value.LastIndexOf('@')])<=64).Select(m=>new TextSpan(m.Index,m.Length))];
 public static string[] Values(string text)=>[.. Ranges(text).Select(r=>text.Substring(r.Start,r.Length))];
 /// <summary>
 /// Compares the addresses as ordinal-sorted lists, so a reordering passes but a changed, dropped
 /// or duplicated address fails.
 /// </summary>
 public static bool Preserved(string source,string output)=>Values(source).Order(StringComparer.Ordinal).SequenceEqual(Values(output).Order(StringComparer.Ordinal));
 static readonly Regex Separator=TextUnicode.Re(@"@|(?i)(?<![A-Za-z0-9])at(?![A-Za-z0-9])|艾特");
 static readonly Regex Tokens=TextUnicode.Re(@"[A-Za-z0-9]+(?:[._+\-][A-Za-z0-9]+)*|[._+\-]|下划线|下劃線|加号|加號|横杠|橫槓|点|點");
 static readonly Regex Cue=TextUnicode.Re(@"(?i)(?:\be-?mail(?:\s+address)?\b|邮箱|郵箱|电邮|電郵|邮件地址|郵件地址)(?:[ \t:：]*(?:is|to|at|是|为|為|地址))*[ \t:：]*$");
 static readonly Dictionary<string,string> Punctuation=new(StringComparer.OrdinalIgnoreCase){["dot"]=".",["period"]=".",["."]=".",["点"]=".",["點"]=".",["underscore"]="_",["_"]="_",["下划线"]="_",["下劃線"]="_",["plus"]="+",["+"]="+",["加号"]="+",["加號"]="+",["dash"]="-",["hyphen"]="-",["-"]="-",["横杠"]="-",["橫槓"]="-"};
 static bool IsCharacter(Match token)=>token.Length==1&&char.IsAsciiLetterOrDigit(token.Value[0]);
 static string? Symbol(Match token)=>Punctuation.GetValueOrDefault(token.Value);
 /// <summary>
 /// Counts an empty gap (start equal to end) as spacing, so tokens that touch each other still
 /// join.
 /// </summary>
 static bool OnlySpace(string text,int start,int end)=>start<=end&&text[start..end].All(c=>c is '\t' or ' ');
 /// <summary>
 /// Each spoken "at", "艾特" or bare "@" outside a real address is tried as a separator, with up to
 /// 2048 characters read on each side of it.
 /// </summary>
 public static string Format(string text){
  var existingAddresses=Ranges(text);
  var edits=new List<(TextSpan Span,string Replacement)>();
  foreach(Match marker in Separator.Matches(text)){
   // Markers inside an address that already exists are skipped, so its case and characters stay as
   // written.
   if(existingAddresses.Any(r=>r.Overlaps(new TextSpan(marker.Index,marker.Length))))continue;
   int start=Math.Max(0,marker.Index-2048),markerEnd=marker.Index+marker.Length,stop=Math.Min(text.Length,markerEnd+2048);
   // Token matching runs under .NET's regex timeout, not only its character count. A
   // full 4 KiB window full of single characters/marks turns this email-only pass
   // into a worst-case scan. 4 KiB is already far beyond every provider's 64-character
   // local-part and 253-character domain limits, so this bounds the parser without
   // changing a valid address. Keep the exact neighbouring character when narrowing,
   // because the 63-character label test below still decides a real 64th character.
   if(start>0&&char.IsLowSurrogate(text[start]))start--;
   // Steps back so the window never ends between the two halves of a surrogate pair.
   if(stop<text.Length&&char.IsLowSurrogate(text[stop]))stop--;
   string left=text[start..marker.Index],rightText=text[markerEnd..stop];
   var before=Tokens.Matches(left).ToArray();var after=Tokens.Matches(rightText).ToArray();
   // The local part must end right before the marker and the domain must start right after it,
   // with only spaces or tabs between them.
   int last=before.Length-1;if(last<0||after.Length==0||!OnlySpace(left,before[last].Index+before[last].Length,left.Length)||!OnlySpace(rightText,0,after[0].Index))continue;
   // A lone '.', '_', '+' or '-' cannot be the last part of a local part.
   if(Symbol(before[last])!=null&&before[last].Length==1)continue;
   string localPart=before[last].Value;int localCount=IsCharacter(before[last])?1:0;bool localSpelled=IsCharacter(before[last]);
   // Walks leftward, joining "word symbol word" runs and single spelled letters. Letters are only
   // joined onto letters, so "my j o" keeps "my" out of the local part.
   while(last>0){var previous=before[last-1];if(!OnlySpace(left,previous.Index+previous.Length,before[last].Index))break;var joined=Symbol(previous);if(joined!=null){if(last<2)break;var word=before[last-2];if(Symbol(word)!=null||!OnlySpace(left,word.Index+word.Length,previous.Index))break;localPart=word.Value+joined+localPart;last-=2;localSpelled=IsCharacter(word);if(localSpelled)localCount++;continue;}if(!localSpelled||!IsCharacter(previous))break;localPart=previous.Value+localPart;localCount++;last--;}
   (string label,int finish,int position,bool spelled) Letters(int first){
    string label=after[first].Value;int finish=after[first].Index+after[first].Length,position=first+1;bool spelled=false;
    // "g mail" is joined into "gmail". Any other single letter starts a run of spelled letters.
    if(label.Equals("g",StringComparison.OrdinalIgnoreCase)&&position<after.Length&&after[position].Value.Equals("mail",StringComparison.OrdinalIgnoreCase)&&OnlySpace(rightText,finish,after[position].Index)){label="gmail";finish=after[position].Index+after[position].Length;position++;}
    else if(IsCharacter(after[first]))while(position<after.Length&&IsCharacter(after[position])&&OnlySpace(rightText,finish,after[position].Index)){label+=after[position].Value;finish=after[position].Index+after[position].Length;position++;spelled=true;}
    if(label.Equals("g-mail",StringComparison.OrdinalIgnoreCase))label="gmail";
    if(label.StartsWith("g-mail.",StringComparison.OrdinalIgnoreCase))label="gmail"+label[6..];
    return (label,finish,position,spelled);
   }
   (string domain,int end,int index,bool dictated)=Letters(0);
   // Adds a label for each spoken dot that has a word after it. "dictated" tracks only whether the
   // last label was spelled out.
   while(index+1<after.Length&&Symbol(after[index])=="."&&Symbol(after[index+1])==null&&OnlySpace(rightText,end,after[index].Index)&&OnlySpace(rightText,after[index].Index+after[index].Length,after[index+1].Index)){var next=Letters(index+1);domain+="."+next.label;end=next.finish;index=next.position;dictated=next.spelled;}
   // Applies DNS label rules and requires an all-letter last label of at least two characters. For
   // example, "gmail.c" is rejected.
   string[] labels=domain.Split('.');if(labels.Length<2||labels.Any(l=>l.Length is<1 or>63||l[0]=='-'||l[^1]=='-'||!l.All(c=>char.IsAsciiLetterOrDigit(c)||c=='-'))||labels[^1].Length<2||!labels[^1].All(char.IsAsciiLetter)||localPart.Length>64||domain.Length>253)continue;
   // A spelled last label followed by more tokens would be cut short, so the candidate is dropped
   // and no characters are guessed.
   if(dictated&&index<after.Length&&OnlySpace(rightText,end,after[index].Index))continue;
   // A token touching a window edge that was clipped may continue past the window, so it is not
   // rewritten.
   if(start>0&&before[last].Index==0||stop<text.Length&&end==rightText.Length)continue;
   int from=start+before[last].Index,to=markerEnd+end;
   var edited=new TextSpan(from,to-from);
   // Rewrite the whole dictated span. Narrowing an edit to letters/@/dot would
   // strand mixed-case joiners (GmailDotCom) on a high-confidence path.
   string prefix=text[Math.Max(0,from-160)..from];
   string suffix=text[edited.End..Math.Min(text.Length,edited.End+2)];
   // An actual address and an explicitly spelled one are mutually exclusive. If
   // either provider boundary leaves another name character or a DNS dot on the
   // seam, the adjoining spelled prose is not a separated mailbox.
   if(prefix.Length>0&&(char.IsAsciiLetterOrDigit(prefix[^1])||"._%+-@".Contains(prefix[^1])))continue;
   if(suffix.Length>1&&suffix[0]=='.'&&(char.IsAsciiLetterOrDigit(suffix[1])||suffix[1]=='.'))continue;
   if(localCount<2&&marker.Value!="@"&&!Cue.IsMatch(prefix)&&!localPart.Any(c=>"._+-".Contains(c)))continue;
   string replacement=localPart.ToLowerInvariant()+"@"+domain.ToLowerInvariant();
   // The candidate must read back as exactly one valid address and must not touch any address that
   // already exists.
   if(!Values(replacement).SequenceEqual([replacement])||existingAddresses.Any(edited.Overlaps))continue;
   // Marker detection is over tokens in the local window and the right-side
   // window. A marker and its preceding word can be detected from either side
   // (for example insertion immediately after "me at" before dictating the
   // next letter). Keep the first non-overlapping replacement; overlapping,
   // out-of-order or adjacent edits would otherwise be concatenated into a
   // mangled mailbox.
   if(edits.Count>0&&edits[^1].Span.End>edited.Start)continue;
   edits.Add((edited,replacement));
  }
  var output=new StringBuilder();int cursor=0;
  // Edits are in increasing order and never overlap, so copying the gaps between them rebuilds the
  // text.
  foreach(var edit in edits){output.Append(text[cursor..edit.Span.Start]);output.Append(edit.Replacement);cursor=edit.Span.End;}
  return output.Append(text[cursor..]).ToString();
 }
}
