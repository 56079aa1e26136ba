using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Norvirex;

/// <summary>The expense form: read from the invoice and editable.</summary>
public sealed class MExpenseSheet: Panel {
    public readonly Expense expense;//The expense being edited; null for a new one.
    private readonly ReceiptRead read;//What the app read off the invoice.
    private readonly MailItem item;//The mail item this came from, when it came from one.
    private readonly ReceiptSrc attach;//An invoice file from the computer.
    private readonly byte[] photo;//A photo to attach from an iPhone.
    private readonly Action onClose;
    private readonly Action onSaved;
    private readonly Action<Expense> onOpenDup;//Opens the expense this one repeats.
    private readonly AppModel app=AppModel.instance;
    private readonly ExpenseFormState f=new(true);
    private ReceiptNote note;//A note that blocks or explains.
    private readonly Decorator dupHost=new(){IsVisible=false,Margin=new(0,14,0,0)};
    private readonly Decorator noteHost=new(){IsVisible=false,Margin=new(0,14,0,0)};
    private VList<ExpenseCategory> cats=VList<ExpenseCategory>.Empty;
    private bool busy;
    private string error;
    private readonly string saveKey=Guid.NewGuid().ToString().ToUpperInvariant();
    //Each field redraws itself through its own changed action and this update: the field keeps
    //focus and the caret across ticks, which rebuilding the whole form would not.
    private readonly Decorator dateHost=new(){Width=160,VerticalAlignment=VerticalAlignment.Center};
    private readonly MField reference,supplier,taxId,desc,total,vat,deductible,allocation;
    private readonly Border selectHost=new();
    private readonly MSwitch credit,noVat,isAsset;
    //The red message under the form, and the save button.
    private readonly TextBlock errorText;
    private readonly MBtn saveBtn;
    private StackPanel acts;//The buttons under the form.
    private Job loading;//The rest of the form while it slides in.

    public MExpenseSheet(
        Expense expense,ReceiptRead read,Action onClose,Action onSaved,
        MailItem item=null,ReceiptSrc attach=null,byte[] photo=null,Action<Expense> onOpenDup=null){
        this.expense=expense;
        this.read=read;
        this.item=item;
        this.attach=attach;
        this.photo=photo;
        this.onClose=onClose;
        this.onSaved=onSaved;
        this.onOpenDup=onOpenDup;
        //Every field starts in place; the rest follows when it slides in.
        if(expense is {}e){f.fill(e);}
        drawDate();
        reference=field("אסמכתא",f.reference,v=>f.reference=v,ltr: true);
        supplier=field("ספק",f.supplier,v=>f.supplier=v);
        taxId=field("מספר עוסק של הספק",f.taxId,v=>f.taxId=v,ltr: true);
        desc=field("תיאור",f.desc,v=>f.desc=v);
        total=field("סה״כ כולל מע״מ",f.total,v=>f.total=v,ltr: true,amount: true);
        vat=field("מע״מ",f.vat,v=>f.vat=v,ltr: true,amount: true);
        deductible=field("מע״מ לניכוי",f.deductible,v=>f.deductible=v,ltr: true,amount: true);
        allocation=field("מספר הקצאה",f.allocation,v=>f.allocation=v,ltr: true);
        credit=new(f.credit);credit.changed+=on=>f.setCredit(on);
        noVat=new(f.noVat);noVat.changed+=on=>f.noVat=on;
        isAsset=new(f.isAsset);isAsset.changed+=on=>f.isAsset=on;
        drawSelect();
        errorText=Ui.TV("",14.3,400,W.c.critical,align: Avalonia.Media.TextAlignment.Start);
        errorText.IsVisible=false;
        var content=Ui.VS(12,HorizontalAlignment.Left);
        //The photo, when there is one, shows at the head of the form.
        if(photo is not null && picture(photo)is {}snap){
            content.Children.Add(Ext.Pad(Ui.HS(12,new Border{
                Width=42,Height=54,CornerRadius=new(4),ClipToBounds=true,
                Child=new Image{Source=snap,Stretch=Stretch.UniformToFill,Width=42,Height=54},
            },Ui.T("התמונה מהאייפון",13.2,400,W.c.ink2,align: Avalonia.Media.TextAlignment.Start)),
            top: 14));
        }
        content.Children.Add(Ui.Fill(dupHost));
        content.Children.Add(Ui.Fill(noteHost));
        var dateRow=new Grid{ColumnDefinitions=new("Auto,12,*"),Margin=new(0,14,0,0)};
        dateRow.Children.Add(dateHost);
        Grid.SetColumn(reference,2);dateRow.Children.Add(reference);
        content.Children.Add(Ui.Fill(dateRow));
        content.Children.Add(supplier);
        content.Children.Add(taxId);
        content.Children.Add(desc);
        content.Children.Add(Ui.Fill(selectHost));
        var amounts=new Grid{ColumnDefinitions=new("*,12,*,12,*")};
        amounts.Children.Add(total);
        Grid.SetColumn(vat,2);amounts.Children.Add(vat);
        Grid.SetColumn(deductible,4);amounts.Children.Add(deductible);
        content.Children.Add(Ui.Fill(amounts));
        var creditText=Ui.VS(2,HorizontalAlignment.Left,
            Ui.T("חשבונית זיכוי",14.9,400,align: Avalonia.Media.TextAlignment.Start),
            Ui.T("החזר מהספק: מקטין את ההוצאות ואת המע״מ",13.8,400,W.c.ink2,align: Avalonia.Media.TextAlignment.Start));
        credit.VerticalAlignment=VerticalAlignment.Top;creditText.VerticalAlignment=VerticalAlignment.Top;
        content.Children.Add(Ui.HS(10,credit,ExpBidi.keepLastTwo(creditText)));
        content.Children.Add(Ui.HS(10,noVat,Ui.T("בלי מע״מ",14.9,400,align: Avalonia.Media.TextAlignment.Start)));
        content.Children.Add(Ui.HS(10,isAsset,Ui.T("רכוש קבוע",14.9,400,align: Avalonia.Media.TextAlignment.Start)));
        content.Children.Add(allocation);
        //The error under the form, above the buttons.
        content.Children.Add(errorText);
        saveBtn=new("שמירה",MBtnKind.blue,click: save);
        acts=Ui.VS(9,HorizontalAlignment.Stretch,
            saveBtn,
            //Removing an expense belongs with the one being edited, not with the sheet you
            //open to add one: deleting has to be the obvious, separate kind of action.
            expense is not null && app.can("expenses.edit")
                ? new MBtn("מחיקת ההוצאה",MBtnKind.danger,click: delete)
                : null,
            //An expense from a mail item can take the item off the list.
            item is not null ? new MBtn("הסרה מהרשימה",MBtnKind.ghost,click: removeItem) : null);
        Children.Add(new MSheet(
            expense is null ? "הוצאה חדשה" : "עריכת הוצאה",
            onClose,
            content,
            width: 520,
            action: acts));
    }
    private static MField field(string label,string text,Action<string> set,bool ltr=false,bool amount=false){
        var f=new MField(label,text,"",ltr: ltr,amount: amount);
        f.changed+=set;
        return f;
    }
    //The photo as a bitmap, or null when it cannot be read.
    private static Bitmap picture(byte[] data){
        // Any failure to decode the bytes gives null, and the form then goes without the photo.
        try {return new Bitmap(new System.IO.MemoryStream(data));}
        catch {return null;}
    }
    //The date redraws itself on a pick. The open-state list for categories waits for the load.
    private void drawDate(){
        // Each pick writes the date back to the model and then builds a new date field from it.
        dateHost.Child=new MDateField("תאריך",G.parseIso(f.date),null,on=>{
            f.date=on.toString();drawDate();
        });
    }
    private void drawSelect(){
        var sel=new MSelect("סיווג",f.categoryId,new[]{("",I18n.t("בחירה"))}
            .Concat(cats.Select(c=>(c.id,c.name))).ToList());
        sel.changed+=v=>f.categoryId=v;
        selectHost.Child=sel;
    }
    //Everything redraws from the model: the loaded categories and a reader's note go through here.
    private void showForm(){
        drawDate();
        reference.Text=f.reference;supplier.Text=f.supplier;taxId.Text=f.taxId;desc.Text=f.desc;
        total.Text=f.total;vat.Text=f.vat;deductible.Text=f.deductible;allocation.Text=f.allocation;
        credit.IsOn=f.credit;noVat.IsOn=f.noVat;isAsset.IsOn=f.isAsset;
        drawSelect();
        drawNotes();
    }
    //The duplicate note and the reader's note, drawn from the model.
    private void drawNotes(){
        if(f.dupOf is {}d){
            //Opening the earlier expense is offered only where there is a way to show it.
            dupHost.Child=noteBox(Tone.warn,"החשבונית הזאת כבר רשומה",
                string.Join(" · ",new[]{d.supplierName,d.reference,
                    G.parseIso(d.date) is not null?G.heDate(d.date):"",
                    G.parseDecimal(d.total)is {} dup?G.money(dup,"ILS"):""}.Where(x=>x.Length>0)),
                onOpenDup is null?null:("פתיחה",()=>openDup(d)),
                buttons: Ui.HS(8,noteBtn("שמירה בכל זאת",save,blue: true),noteBtn("בטל העלאה",onClose)));
        } else {dupHost.Child=null;}
        dupHost.IsVisible=dupHost.Child is not null;
        //A new expense that repeats one hides the save button; the note offers saving anyway.
        bool newDuplicate=expense is null && f.dupOf is not null;
        // Both checks guard against drawNotes running before the constructor has made the button
        // and the bar.
        if(saveBtn is not null){saveBtn.IsVisible=!newDuplicate;}
        if(acts is not null){
            // The bar hides when none of its buttons are visible, for instance a new expense that
            // repeats one and has no mail item.
            acts.IsVisible=acts.Children.Any(x=>x.IsVisible);
            //The control above the bar hides and shows with it.
            if(acts.Parent is Panel parent && parent.Children.IndexOf(acts)is > 0 and var i){
                parent.Children[i-1].IsVisible=acts.IsVisible;
            }
        }
        //The reader's note.
        if(note is {}rn && (rn.title.isNotBlank()||rn.text.isNotBlank())){
            noteHost.Child=noteBox(rn.tone,rn.title,rn.text,
                rn.anyway is null?null:("לרשום בכל זאת",()=>{
                    // Applies the reader's fallback read, passing whether the expense came from a
                    // mail item, and redraws the whole form with the note that comes back.
                    note=f.applyRead(rn.anyway,cats,item is not null,true);showForm();
                }),
                buttons: rn.anyway is not null?noteBtn("בטל העלאה",onClose):null);
        } else {noteHost.Child=null;}
        noteHost.IsVisible=noteHost.Child is not null;
    }
    //A colour for the light theme and one for the dark.
    private static IBrush dyn(uint light,uint dark)=>new SolidColorBrush(Color.FromUInt32(W.c.Dark?dark:light));
    //A pill button on a note; blue for the one that goes on.
    private static Control noteBtn(string title,Action run,bool blue=false){
        var b=new Border{
            Child=Ui.T(title,13.4,600,blue?Avalonia.Media.Brushes.White:W.c.ink1,1,Avalonia.Media.TextAlignment.Start),Height=30,Padding=new(14,0),
            CornerRadius=new(999),Background=blue?W.c.series1:dyn(uint.MaxValue,0xFF56461F),
            Cursor=Ui.Hand,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Center,
        };
        ((TextBlock)b.Child).VerticalAlignment=VerticalAlignment.Center;
        Ui.OnClick(b,run);
        return b;
    }
    private static Control noteBox(Tone tone,string title,string text,
        (string,Action)? link=null,string more=null,Control buttons=null){
        //The fill is pale, so the title also gets the deep element colour: the bare state
        //colour was weak and unreadable against it.
        //Dark mode has its own shades for both.
        var deep=tone switch{Tone.warn=>dyn(0xFF8C3A0A,0xFFFFB74D),Tone.crit=>W.c.critical,Tone.good=>W.c.good,_=>dyn(0xFF0B3E8A,0xFFAECBFA)};
        var fill=tone switch{Tone.warn=>dyn(0xFFFFF1E0,0xFF3A2E1E),Tone.crit=>dyn(0xFFFCE8E6,0xFF3A1F1F),Tone.good=>dyn(0xFFE6F4EA,0xFF1E3326),_=>dyn(0xFFE7EFFC,0xFF1E2A3A)};
        var col=Ui.VS(3,HorizontalAlignment.Left);
        if(title.isNotBlank()){col.Children.Add(Ui.Fill(Ui.TV(I18n.t(title),15.4,650,deep,align: Avalonia.Media.TextAlignment.Start)));}
        if(text.isNotBlank()){col.Children.Add(Ui.Fill(Ui.TV(text,13.8,400,W.c.ink1,align: Avalonia.Media.TextAlignment.Start)));}
        if(more is not null){col.Children.Add(Ui.Fill(Ui.TV(I18n.t(more),13.8,400,W.c.ink2,align: Avalonia.Media.TextAlignment.Start)));}
        if(link is {}lk){
            //The link is underlined, in the link colour.
            var l=Ui.TV(I18n.t(lk.Item1),13.8,600,W.c.alink,1,Avalonia.Media.TextAlignment.Start);l.TextDecorations=TextDecorations.Underline;
            var hit=new Border{Child=l,Background=Avalonia.Media.Brushes.Transparent,Cursor=Ui.Hand,HorizontalAlignment=HorizontalAlignment.Left};
            Ui.OnClick(hit,lk.Item2);
            col.Children.Add(hit);
        }
        //Actions the person can take belong with the note they answer, inside it, so the
        //form behind does not push them away while it redraws.
        if(buttons is not null){buttons.Margin=new(0,6,0,0);col.Children.Add(buttons);}
        return Ui.Fill(new Border{
            Child=ExpBidi.keepLastTwo(col),Padding=new(12),CornerRadius=new(12),Background=fill,
        });
    }
    //The existing expense, opened in place: one more read of the same day instead of another
    //screen, so the person sees what this upload repeats and edits it from there.
    private void openDup(DupRef d)=>Job.launch(async()=>{
        Expense e;
        // Fetches the expenses of that single day and picks the one with the matching id; a failed
        // call counts the same as not finding it.
        try {e=(await app.api.expenses(d.date,d.date)).Item1.FirstOrDefault(x=>x.id==d.id);}
        catch {e=null;}
        // A missing expense or a failed fetch both show the same generic error message.
        if(e is not null){onOpenDup?.Invoke(e);}else{app.toast("אירעה תקלה");}
    });
    //The rest of the form waits for its sheet, and goes away with it.
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e){
        base.OnAttachedToVisualTree(e);
        // The ??= starts the load only once while attached; detaching cancels it and clears it, so
        // attaching again loads anew.
        loading??=Job.start(async()=>{
            // When the categories fail to load, the form still works with only the empty choice in
            // the category list.
            try {cats=await app.api.expenseCategories();}
            catch {cats=VList<ExpenseCategory>.Empty;}
            // Stops here when the sheet was detached while categories were loading, so nothing is
            // filled into a form that has gone away.
            Cancel.check();
            if(read is {}r){note=f.applyRead(r,cats,false,false);}
            // This runs after the read above, so when both exist the mail item's read wins and its
            // note replaces the first one.
            if(item?.doc?.read is {}mr){note=f.applyRead(mr,cats,true,false);}
            showForm();
        });
    }
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e){
        base.OnDetachedFromVisualTree(e);
        loading?.cancel();loading=null;
    }
    private void showState(){
        saveBtn.Busy=busy;errorText.Text=error is null?"":I18n.t(error);ExpBidi.keepLastTwo(errorText);
        errorText.IsVisible=error is not null;
    }
    private void save(){
        // A second click while a save is running does nothing, so one click cannot send two
        // requests; busy is cleared only in the finally below, after the request ends either way.
        if(busy){return;}
        busy=true;error=null;showState();
        var input=f.input(f.taxId.trim());
        // A credit switch forces the kind to "credit"; turning it off turns a "credit" kind back
        // into "tax_invoice", and any other kind read off the invoice is kept as it was.
        input.docKind=f.credit ? "credit" : input.docKind=="credit" ? "tax_invoice" : input.docKind;
        // Only digits are kept, so an allocation typed with dashes or spaces still goes through;
        // an entry with no digits at all becomes an empty string.
        input.allocationNumber=new string(f.allocation.Where(char.IsNumber).ToArray());
        //A new expense carries a key per form: a repeated save of the same form returns the
        //one it already created instead of adding another.
        if(expense is null){
            // The key is made once per sheet, so every save from this same form sends the same
            // key.
            input.saveKey=saveKey;
            // The original file is taken from the mail item when there is one, otherwise from the
            // attached file; with neither it stays null.
            input.original=(item?.src()??attach)?.@ref();
            // An empty string, not null, marks a new expense that has no mail item.
            input.mailItem=item?.id??"";
        }
        // The expense is captured before the job starts, so the job always uses the expense this
        // sheet opened with.
        var edited=expense;
        Job.launch(async()=>{
            try {
                var e=edited is not null
                    ? await app.grave(()=>app.api.updateExpense(edited.id,input))
                    : await app.grave(()=>app.api.createExpense(input));
                // The save can succeed and still report a missing allocation number; the message
                // then says the VAT will not be deducted.
                app.toast(e.missingAllocation ? "נשמר. חסר מספר הקצאה, ולכן המע״מ לא ינוכה" : "ההוצאה נשמרה");
                app.bump();onSaved();
            } catch(ApiException err){error=err.message;}
            catch {error="השמירה נכשלה. נסו שוב.";}
            finally {busy=false;showState();}
        });
    }
    //Takes the mail item off the list without saving an expense.
    private void removeItem()=>Job.launch(async()=>{
        MailItem it=item;
        if(it is null){return;}
        try {
            await app.api.deleteMailItem(it.id);
            app.toast("הוסרה מהרשימה");
            app.bump();onSaved();
        } catch(ApiException err){error=err.message;showState();}
        catch {}
    });
    private void delete(){
        var e=expense;
        // Deleting is offered only when an existing expense is being edited.
        if(e is null){return;}
        Job.launch(async()=>{
            try {
                await app.grave(()=>app.api.deleteExpense(e.id));
                app.toast("ההוצאה נמחקה");
                app.bump();onSaved();
            } catch(ApiException err){error=err.message;showState();}
            catch {}
        });
    }
}
