/*
 * Cuts text into chunks of about limit text elements, counting grapheme clusters rather than
 * UTF-16 units. A break is sought first at a line end, then after sentence punctuation, then at
 * whitespace, and never inside spans reported as literals or email addresses. Join puts translated
 * chunks back together using the whitespace that separated the source pieces. StartsParagraph
 * tells whether that whitespace holds a line break.
 */
using System.Globalization;
using System.Text.RegularExpressions;
namespace ValriNor.Core;
public static class TextSections{
 /// <summary>
 /// Index 0 is never a paragraph start.
 /// </summary>
 public static bool StartsParagraph(int index,IReadOnlyList<string> pieces)=>index>0&&(pieces[index-1].Reverse().TakeWhile(char.IsWhiteSpace).Concat(pieces[index].TakeWhile(char.IsWhiteSpace))).Any(c=>c is '\n'or'\r'or'\u0085'or'\u2028'or'\u2029');
 public static IEnumerable<string> Split(string text,int limit=1800){
  if(limit<=0)throw new ArgumentOutOfRangeException(nameof(limit));
  int[] positions=StringInfo.ParseCombiningCharacters(text);
  // Maps each element's UTF-16 start to its element index, plus the text length to the count, so
  // spans that start or end mid-element fail TryGetValue and are dropped.
  var indexes=positions.Select((utf16,i)=>(utf16,i)).ToDictionary(x=>x.utf16,x=>x.i);indexes[text.Length]=positions.Length;
  string[] characters=positions.Select((p,i)=>text.Substring(p,(i+1<positions.Length?positions[i+1]:text.Length)-p)).ToArray();
   var unbreakable=new List<TextSpan>();
   // Literal spans longer than limit stay breakable, but email spans are protected at any length.
   foreach(var span in TextLiterals.Ranges(text))if(indexes.TryGetValue(span.Start,out int start)&&indexes.TryGetValue(span.End,out int end)&&end-start<=limit)unbreakable.Add(new(start,end-start));
   foreach(var span in EmailAddresses.Ranges(text))if(indexes.TryGetValue(span.Start,out int start)&&indexes.TryGetValue(span.End,out int end))unbreakable.Add(new(start,end-start));
  // safe[i] false means a cut before element i would fall inside a protected span; the span edges
  // stay safe.
  bool[] safe=Enumerable.Repeat(true,characters.Length+1).ToArray();foreach(var literal in unbreakable)for(int i=literal.Start+1;i<literal.End;i++)safe[i]=false;
  for(int start=0;start<characters.Length;){
    int end=Math.Min(start+limit,characters.Length);
    if(end<characters.Length){
      // Preferred breaks are sought only in the back half of the window: with limit 1800 from
      // start 0, cuts 901 to 1800 are tried, latest first.
      int lower=Math.Max(start+limit/2,start+1);
      int choose(Func<string,bool> predicate){
        for(int i=end-1;i>=lower;i--)if(safe[i+1]&&predicate(characters[i]))return i+1;
        return -1;
      }
      int chosen=choose(c=>c is "\n"or"\r"or"\r\n"or"\u0085"or"\u2028"or"\u2029");
      if(chosen<0)chosen=choose(c=>c.Length==1&&".!?。！？".Contains(c[0]));
      if(chosen<0)chosen=choose(c=>c.All(char.IsWhiteSpace));
      // With no preferred break, the cut falls at the hard limit.
      if(chosen>=0)end=chosen;
    }
    if(!safe[end])
    {
      var protectedSpan=unbreakable.First(r=>r.Start<end&&end<r.End);
      // A cut inside a protected span moves back to the span start if that still makes progress,
      // otherwise past the span, so a chunk can exceed limit.
      end=protectedSpan.Start>start?protectedSpan.Start:protectedSpan.End;
    }
    int from=positions[start],to=end<characters.Length?positions[end]:text.Length;
    yield return text[from..to];
    start=end;
  }
 }
 public static string Join(IReadOnlyList<string> outputs,IReadOnlyList<string> source,ISet<int> accepted){
  static bool Bullet(string p)=>Regex.IsMatch(p,@"^\s*[-•*][ \t]");
  static int? Number(string r){int v;return int.TryParse(Regex.Match(r,@"^\s*([0-9]{1,6})[.)、][ \t]+").Groups[1].Value,out v)?v:null;}
  if(outputs.Count==0)return"";
  string joined=outputs[0];
  for(int i=1;i<outputs.Count;i++){
   // The gap is the previous source piece's trailing whitespace plus this piece's leading
   // whitespace.
   string gap=new string(source[i-1].Reverse().TakeWhile(char.IsWhiteSpace).Reverse().ToArray())+new string(source[i].TakeWhile(char.IsWhiteSpace).ToArray());
   bool sentenceEnd=source[i-1].Length>0&&".!?。！？".Contains(source[i-1][^1]);
   bool startsBullet=Bullet(outputs[i])&&!Bullet(source[i]);
    int? previousNumber=outputs[i-1].Split('\n').Reverse().Select(Number).FirstOrDefault(n=>n.HasValue);
  int? number=Number(outputs[i]);
    bool continuesNumberedList=accepted.Contains(i-1)&&previousNumber.HasValue&&number==previousNumber+1;
    // A line break is forced only for accepted outputs that add a bullet the source lacked, or
    // continue numbering: the previous output's last numbered line "2. x" followed by "3. y".
    if(accepted.Contains(i)&&(startsBullet||continuesNumberedList)){
    // It applies only when the source gap held no line break and either held whitespace or
    // followed sentence-ending punctuation.
    if(!gap.Any(c=>c is '\n'or'\r')&&(gap.Length>0||sentenceEnd)){joined=joined.TrimEnd()+"\n"+outputs[i].TrimStart();continue;}
    }
   // Otherwise the source gap replaces the outputs' edge whitespace, and an empty gap joins them
   // directly.
   joined=gap.Length==0?joined+outputs[i]:joined.TrimEnd()+gap+outputs[i].TrimStart();
  }
  return joined;
 }
}
