/*
 * Translates Chinese interface text to English and shows a custom modal message box. The two
 * lookup tables are static fields read from embedded resources when the class is first used, so a
 * missing or malformed resource fails at type initialization. T matches text as given or trimmed,
 * and CommandName matches by row number; both throw when no entry exists. The dialog takes its
 * button captions from T.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ImageToolStudio {
 public static class Ui {
  public static readonly bool IsEnglish = true;
  private static readonly Dictionary<string,string> english=LoadEnglish();
  private static readonly Dictionary<int,string> commandNames=LoadNames();
  /// <summary>
  /// Null or empty text is returned unchanged. A string with stray spaces, such as "abc ", misses
  /// the exact lookup but matches a "abc" key on the trimmed retry.
  /// </summary>
  public static string T(string chinese){ if(!IsEnglish||string.IsNullOrEmpty(chinese))return chinese; string t; if(english.TryGetValue(chinese,out t)||english.TryGetValue(chinese.Trim(),out t))return t; throw new InvalidDataException("Missing English translation: "+chinese); }
  public static bool HasTranslation(string text){return english.ContainsKey(text)||english.ContainsKey(text.Trim());}
  /// <summary>
  /// In English mode the chinese argument is ignored, and a row without an entry throws rather than
  /// falling back.
  /// </summary>
  public static string CommandName(int row,string chinese){if(!IsEnglish)return chinese;string t;if(!commandNames.TryGetValue(row,out t))throw new InvalidDataException("Missing English command name: "+row);return t;}
  /// <summary>
  /// Only the text after the last full-width colon is kept; with no colon, LastIndexOf gives -1 and
  /// Substring(0) appends the whole note.
  /// </summary>
  public static string CommandNote(string note){if(!IsEnglish||string.IsNullOrEmpty(note))return note;int i=note.LastIndexOf('：');return "Source HEX differs from command text. Outgoing bytes use the text column. Original HEX: "+note.Substring(i+1);}
  private static Dictionary<string,string> LoadEnglish(){
   using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("ImageToolStudio.English"))
   using(var r=new StreamReader(stream,new UTF8Encoding(false)))
    return new JavaScriptSerializer().Deserialize<Dictionary<string,string>>(r.ReadToEnd());
  }
  private static Dictionary<int,string> LoadNames(){
   var d=new Dictionary<int,string>();
   using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("ImageToolStudio.CommandNamesEnglish"))
   using(var r=new StreamReader(stream,new UTF8Encoding(false))){string line;while((line=r.ReadLine())!=null){var p=line.Split(new[]{'\t'});d.Add(int.Parse(p[0]),p[1]);}}
   return d;
  }
  public static DialogResult ShowMessage(IWin32Window owner,string text,string title,MessageBoxButtons buttons,MessageBoxIcon icon){
   using(var font=new Font(IsEnglish?"Segoe UI":"Microsoft YaHei UI",10))
   using(var f=new Form{Text=title,Font=font,Size=new Size(600,250),MinimumSize=new Size(500,220),StartPosition=FormStartPosition.CenterParent,MinimizeBox=false,MaximizeBox=false,ShowInTaskbar=false})
   using(var p=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=2,Padding=new Padding(20)})
   using(var t=new TextBox{Multiline=true,ReadOnly=true,BorderStyle=BorderStyle.None,Dock=DockStyle.Fill,Text=text,ScrollBars=ScrollBars.Vertical,BackColor=SystemColors.Control,AccessibleName=title})
   using(var d=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=false})
   {p.RowStyles.Add(new RowStyle(SizeType.Percent,100));p.RowStyles.Add(new RowStyle(SizeType.Absolute,44));p.Controls.Add(t,0,0);
    // Cancel is added first so the right-to-left flow puts it rightmost, with OK to its left; any
    // other buttons value shows OK alone.
    if(buttons==MessageBoxButtons.OKCancel){var c=new Button{Text=T("取消"),DialogResult=DialogResult.Cancel,Width=100,Height=32};d.Controls.Add(c);f.CancelButton=c;}
    var o=new Button{Text=T("确定"),DialogResult=DialogResult.OK,Width=100,Height=32};d.Controls.Add(o);f.AcceptButton=o;p.Controls.Add(d,0,1);f.Controls.Add(p);return f.ShowDialog(owner);}
  }
 }
}
