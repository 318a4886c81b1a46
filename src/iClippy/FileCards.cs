/*
 * Keeps the list of file cards for the current account and pairing, and stores it encrypted for
 * the current Windows user under local app data. Configure resets all state whenever the
 * "user:pairingKey" context changes, and bumps generation so late async work drops its results.
 * Upload and Run register a cancellation source per card in operations, mark the card busy, and on
 * exit clear busy and save. Refresh merges the server's transfer list into the cards. Changed and
 * ProgressChanged tell listeners to redraw.
 */
namespace IClippy;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Linq;

sealed class FileCards(LibraryStore store) {
  public event Action? Changed,Copied;
  public event Action<int>? Incoming;
  public event Action<string>? ProgressChanged;
  public List<FileCard> Items{get;private set;}=[];
  /// <summary>
  /// configureGate serializes Configure, and uploads lets only one card upload at a time, so
  /// captured files queue behind each other.
  /// </summary>
  readonly SemaphoreSlim configureGate=new(1,1),uploads=new(1,1);
  /// <summary>
  /// Holds one entry per card with a running operation; Upload and Run return early when the card
  /// already has one, so double clicks start nothing twice.
  /// </summary>
  readonly Dictionary<string,CancellationTokenSource> operations=[];
  readonly CheckpointWriter writer=new();
  readonly string file=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"iClippy","files.enc");
  /// <summary>
  /// Context string "userId:pairingKey", using "local" when there is no user and an empty key part
  /// when unpaired, for example "local:". It starts empty, so the first Configure always loads.
  /// </summary>
  string owner="";
  /// <summary>
  /// Transfer ids already counted for Incoming, so each incoming transfer is announced at most once
  /// per context.
  /// </summary>
  HashSet<string> announced=[];
  FileTransferClient? client;
  long version;
  /// <summary>
  /// Incremented on each context change; async methods capture it and skip edits, cleanup and saves
  /// once it differs.
  /// </summary>
  int generation;
  /// <summary>
  /// ready stays false until the cache loads, and Save writes nothing while it is false.
  /// </summary>
  bool refreshing,ready;
  public void AccountChanged(){
    // This check runs without the gate; Configure checks again under it.
    if(owner!=(store.State.UserId??"local")+":"+store.State.Pairing?.Key)_=Refresh();
  }
  async Task Configure(){
    await configureGate.WaitAsync();
    try{
      var identity=store.State.UserId??"local";
      var context=identity+":"+store.State.Pairing?.Key;
      // Checked again under the gate, so concurrent callers reconfigure only once.
      if(owner==context)return;
      generation++;
      // Operations of the old context are cancelled; their finally blocks see a changed generation
      // and leave the new state alone.
      foreach(var cancel in operations.Values)cancel.Cancel();
      operations.Clear();
      owner=context;
      announced.Clear();
      Items=[];
      ready=false;
      client=null;
      refreshing=false;
      Changed?.Invoke();
      var current=generation;
      // A client exists only with both a user and a pairing; without it, actions fail with sign-in
      // messages.
      if(store.State.UserId is not null&&store.State.Pairing is not null)client=new FileTransferClient(store);
      try{
        // Reading and decrypting run off the calling thread; a missing file yields null and an
        // empty list.
        var cached=await Task.Run(()=>File.Exists(file)?Wire.Decode<Cache>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser)))!:null);
        if(current!=generation)return;
        // A cache written for another context is ignored; cards saved while busy come back paused
        // because their operation did not survive.
        if(cached?.Owner==context)Items=[.. cached.Cards.Select(c=>c.Busy?c with{Busy=false,Status="Paused. Retry resumes uploaded chunks."}:c)];
        ready=true;Changed?.Invoke();
      }catch{
        // ready stays false, so Save cannot overwrite the unreadable file; a single placeholder
        // card shows the error.
        if(current==generation){ready=false;Items=[new(Guid.NewGuid().ToString(),"Saved file cards",null,0,Wire.Now,null,"Could not open saved file cards. Original cache preserved.")];Changed?.Invoke();}
      }
    }finally{configureGate.Release();}
  }
  /// <summary>
  /// This does nothing when the card is gone, so late callbacks after Delete or a reset are
  /// harmless.
  /// </summary>
  void Edit(string id,Func<FileCard,FileCard> update){var i=Items.FindIndex(x=>x.Id==id);if(i>=0)Items[i]=update(Items[i]);}
  async Task Save(){
    if(!ready)return;
    // The list is copied before leaving the thread, so later edits don't change what gets written;
    // revision rises with each call.
    var snapshot=new Cache(owner,[.. Items]);var revision=++version;
    // The data goes to a ".new" file that is then moved over the target. On failure, only busy
    // cards get the warning status.
    try{await Task.Run(()=>writer.Write(revision,()=>ProtectedData.Protect(Encoding.UTF8.GetBytes(Wire.Encode(snapshot)),null,DataProtectionScope.CurrentUser),bytes=>{Directory.CreateDirectory(Path.GetDirectoryName(file)!);var temp=file+".new";File.WriteAllBytes(temp,bytes);File.Move(temp,file,true);}));}catch{foreach(var c in Items.Where(c=>c.Busy).ToArray())Edit(c.Id,x=>x with{Status="Could not save file cards locally. Source files are unchanged."});Changed?.Invoke();}
  }
  internal record Cache(string Owner,List<FileCard> Cards);
  public async Task Capture(IEnumerable<string> paths){
    await Configure();
    // Each path becomes a new card at the top, and its upload starts without awaiting; the uploads
    // semaphore queues them.
    foreach(var x in paths){var card=new FileCard(Guid.NewGuid().ToString(),Path.GetFileName(x),x,0,Wire.Now,null,"Queued for upload…",0,true);Items.Insert(0,card);Changed?.Invoke();_=Upload(card.Id);}
    await Save();
  }
  public async Task Upload(string id){
    if(operations.ContainsKey(id))return;
    var card=Items.Find(c=>c.Id==id);if(card?.Source is null)return;
    // acquired records whether the semaphore must be released; a cancel while waiting throws
    // before it is set.
    using var cancel=new CancellationTokenSource();operations[id]=cancel;var current=generation;bool acquired=false;
    Edit(id,c=>c with{Busy=true,Status="Queued for upload…"});Changed?.Invoke();
    try{
      await uploads.WaitAsync(cancel.Token);acquired=true;
      var size=await Task.Run(()=>{
        var info=new FileInfo(card.Source!);
        if(!info.Exists)throw new IOException("The source file moved. Copy it again from Explorer.");
        return info.Length;},cancel.Token);
      if(current!=generation)return;
      Edit(id,c=>c with{Size=size});
      // An empty file is rejected too: size 0 gives "File is 0.0 MB".
      if(size<1||size>FileTransferClient.MaxSize)throw new IOException($"File is {size/1048576d:F1} MB. Transfers support up to 100 MB per file.");
      var active=client??throw new InvalidOperationException("Sign in through Settings to send this file.");
      var uploaded=card.UploadedId;
      // A set UploadedId means the bytes are already on the server, for example after a failed
      // List, so only the transfer lookup repeats.
      if(uploaded is null){
        Edit(id,c=>c with{Status="Preparing secure transfer…"});Changed?.Invoke();await Save();
        // At progress 1 the status switches to finalizing. The pending id is saved as soon as the
        // client reports it, so the card keeps it in the cache.
        uploaded=await active.Upload(card.Source,new Progress<double>(p=>{if(current==generation){Edit(id,c=>c with{Progress=p,Status=p>=1?"Finalizing file and indexing contents…":c.Status});ProgressChanged?.Invoke(id);}}),cancel.Token,pending=>{Edit(id,c=>c with{PendingUploadId=pending,Status="Uploading · resume available"});Changed?.Invoke();_=Save();});
        Edit(id,c=>c with{UploadedId=uploaded});await Save();
      }
      var transfers=await active.List(cancel.Token);if(current!=generation)return;
      var item=transfers.Find(x=>x.Record.Id==uploaded)??throw new IOException("Uploaded. Refresh Files to retrieve its actions.");
      Edit(id,c=>c with{Transfer=item,Status=item.DeliverySummary});
      // A Refresh may already have added a card for the same transfer; Deduplicate keeps the
      // earlier one.
      Deduplicate();
    }
    catch(Exception error){
      // Cancellation shows as paused; any other error shows its message as the status.
      if(current==generation)Edit(id,c=>c with{Status=error is OperationCanceledException?"Paused. Retry resumes uploaded chunks.":error.Message});
    }
    finally{
      if(acquired)uploads.Release();
      if(current==generation){
        operations.Remove(id);
        Edit(id,c=>c with{Busy=false});
        Changed?.Invoke();await Save();
      }
    }
  }
  void Deduplicate(){
    var seen=new HashSet<string>();
    // Cards with no transfer or uploaded id are all kept; among cards sharing an id, the first in
    // list order wins. [A(t1), B(t1), C(none)] becomes [A, C].
    Items=[.. Items.Where(c=>(c.Transfer?.Record.Id??c.UploadedId)is null||seen.Add(c.Transfer?.Record.Id??c.UploadedId!))];
  }
  public async Task Refresh(){
    await Configure();
    // The refreshing flag stops overlapping refreshes.
    if(refreshing||client is null)return;
    refreshing=true;var current=generation;
    try{
      List<TransferItem> transfers;
      try{
        transfers=await client.List(CancellationToken.None);if(current!=generation)return;
        // announced.Add only runs for unsaved incoming items and returns true only the first time.
        // With three such items, one already announced, Incoming fires with 2.
        var incomingCount=transfers.Count(item=>item.IncomingFrom is not null&&item.IncomingState!="saved"&&announced.Add(item.Record.Id));
        if(incomingCount>0)Incoming?.Invoke(incomingCount);
        var ids=transfers.Select(x=>x.Record.Id).ToHashSet();
        // Cards whose transfer left the server are dropped unless busy.
        Items.RemoveAll(c=>c.Transfer is not null&&!ids.Contains(c.Transfer.Record.Id)&&!c.Busy);
        foreach(var item in transfers){
          // Matching also uses UploadedId, so a finished upload without a Transfer yet is updated,
          // not duplicated. New cards use the record id as both Id and UploadedId, and Created is
          // divided by 1000 to the seconds scale Matches compares.
          var i=Items.FindIndex(c=>(c.Transfer?.Record.Id??c.UploadedId)==item.Record.Id);
          // Busy cards are left alone, so their running operation's edits win.
          if(i>=0){if(!Items[i].Busy)Items[i]=Items[i]with{Transfer=item,Status=item.DeliverySummary};}
          else Items.Add(new(item.Record.Id,item.Name,null,item.Record.Size,item.Record.Created/1000d,item,item.DeliverySummary,0,false,item.Record.Id));
        }
        Deduplicate();
        Changed?.Invoke();
        await Save();
      }
      catch{return;}
    }
    finally{if(current==generation)refreshing=false;}
  }
  public void Cancel(string id){if(operations.TryGetValue(id,out var cancel))cancel.Cancel();}
  public async Task Copy(FileCard card)=>await Run(card,async(active,ct)=>{
    var path=card.Source;
    // When the local source is gone, the transfer is downloaded into a new temp folder and that
    // copy goes on the clipboard.
    if(path is null||!File.Exists(path)){
      if(card.Transfer is null)throw new IOException("Copy the source file again");
      var temp=Path.Combine(Path.GetTempPath(),"iClippy-files",Guid.NewGuid().ToString());Directory.CreateDirectory(temp);
      path=Path.Combine(temp,FileTransferClient.SafeName(card.Name));
      await active.Download(card.Transfer,path,new Progress<double>(),ct,keepPartial:true);
    }
    ct.ThrowIfCancellationRequested();
    Clipboard.SetFileDropList([path]);Copied?.Invoke();
    Edit(card.Id,c=>c with{Status="File copied. Paste it into Explorer or another app."});
  });
  public Task Preview(FileCard card)=>Run(card,async(active,ct)=>{
    var path=card.Source;
    // Unlike Copy, this prefers the server copy whenever a transfer exists, even if the source
    // file is still present.
    if(card.Transfer is not null||path is null||!File.Exists(path)){
      if(card.Transfer is null)throw new IOException("File not ready");
      var temp=Path.Combine(Path.GetTempPath(),"iClippy-preview",Guid.NewGuid().ToString());Directory.CreateDirectory(temp);
      path=Path.Combine(temp,FileTransferClient.SafeName(card.Name));
      await active.Download(card.Transfer,path,new Progress<double>(),ct,keepPartial:true);
    }
    ct.ThrowIfCancellationRequested();
    ExpandedPreview.File(path,card.Name,card.Transfer?.RetentionSummary??"File preview",store);
  });
  public Task Share(FileCard card)=>Run(card,async(active,ct)=>{var url=await active.Share(card.Transfer!,ct);ct.ThrowIfCancellationRequested();Clipboard.SetText(url);Copied?.Invoke();Edit(card.Id,c=>c with{Status="Sharing link copied"});});
  public Task Receive(FileCard card){
    // The dialog runs before Run, so the card only turns busy after a path is chosen.
    if(card.Transfer is null)return Task.CompletedTask;
    using var dialog=new SaveFileDialog{FileName=FileTransferClient.SafeName(card.Name),Title="Receive file",OverwritePrompt=true};
    if(dialog.ShowDialog()!=DialogResult.OK)return Task.CompletedTask;
    var path=dialog.FileName;
    return Run(card,async(active,ct)=>{
      await active.Download(card.Transfer,path,new Progress<double>(),ct,keepPartial:true);
      // Reporting "saved" keeps this transfer out of Refresh's incoming count.
      await active.Report(card.Transfer,"saved",100);
      Edit(card.Id,c=>c with{Status="Received and saved to "+Path.GetFileName(path)});
    });
  }
  public Task Index(FileCard card)=>Run(card,async(active,ct)=>{
    await active.Index(card.Transfer!,ct:ct);var updated=(await active.List(ct)).Find(x=>x.Record.Id==card.Transfer!.Record.Id);
    if(updated is not null)Edit(card.Id,c=>c with{Transfer=updated,Status=updated.SearchSummary});
  });
  public Task Send(FileCard card)=>Run(card,async(active,ct)=>{
    var selected=DevicePicker.Pick(await active.Devices(ct));ct.ThrowIfCancellationRequested();
    // A null pick means no device was chosen, and nothing is sent.
    if(selected is null) return;
    await active.Send(card.Transfer!,selected,ct);
    var updated=(await active.List(ct)).Find(x=>x.Record.Id==card.Transfer!.Record.Id);
    if(updated is not null)Edit(card.Id,c=>c with{Transfer=updated,Status=updated.DeliverySummary});
  });
  public Task SetKept(FileCard card)=>Run(card,async(active,ct)=>{
    var item=card.Transfer!;
    // This flips the kept flag, then refetches the list to show the server's state.
    await active.SetKept(item,!item.IsKept,ct);
    var updated=(await active.List(ct)).Find(x=>x.Record.Id==item.Record.Id);
    if(updated is not null)Edit(card.Id,c=>c with{Transfer=updated,Status=updated.RetentionSummary});
  });
  public Task Revoke(FileCard card)=>Run(card,async(active,ct)=>{await active.Revoke(card.Transfer!,ct);Edit(card.Id,c=>c with{Status="Sharing link revoked"});});
  public async Task Delete(FileCard card){
    // A card never known to the server is removed locally; Cancel stops a queued upload.
    if(card.Transfer is null&&card.UploadedId is null&&card.PendingUploadId is null){Cancel(card.Id);Items.RemoveAll(x=>x.Id==card.Id);Changed?.Invoke();await Save();return;}
    // A minimal transfer is built from UploadedId or PendingUploadId so partial uploads can be
    // deleted too. The card is removed only after the call succeeds; otherwise Run shows the
    // error.
    await Run(card,async(active,ct)=>{await active.Delete(card.Transfer??new(new(card.UploadedId??card.PendingUploadId,card.Size,1,"","",0,0,0),card.Name,""),ct);Items.RemoveAll(x=>x.Id==card.Id);});
  }
  async Task Run(FileCard card,Func<FileTransferClient,CancellationToken,Task> work){
    // Shared wrapper for card actions; it allows one operation per card and restores Busy and
    // saves afterwards, unless the context changed.
    if(operations.ContainsKey(card.Id))return;
    using var cancel=new CancellationTokenSource();
    operations[card.Id]=cancel;var current=generation;
    Edit(card.Id,c=>c with{Busy=true});Changed?.Invoke();
    try{
      var active=client??throw new InvalidOperationException("Sign in to use file actions");
      await work(active,cancel.Token);
    }
    catch(Exception error){if(current==generation)Edit(card.Id,c=>c with{Status=error.Message});}
    finally{
      if(current==generation){
        operations.Remove(card.Id);
        Edit(card.Id,c=>c with{Busy=false});
        Changed?.Invoke();await Save();
      }
    }
  }
  /// <summary>
  /// Kind must be "All" or "File", and days 0 disables the date filter (86400 seconds per day).
  /// Every space-separated token must match. "type:" tokens pass only as "type:file", and "to:me"
  /// needs an incoming transfer. Any other token is matched as a substring of the name plus the
  /// search text, so "report to:me" matches an incoming "Q3 report.pdf".
  /// </summary>
  public static bool Matches(FileCard card,string query,string kind,int days)
    =>(kind is "All" or "File")
    &&(days==0||card.Created>=Wire.Now-days*86400d)
    &&query.Split(' ',StringSplitOptions.RemoveEmptyEntries).All(t=>t.StartsWith("type:",StringComparison.OrdinalIgnoreCase)?t.Equals("type:file",StringComparison.OrdinalIgnoreCase):t.Equals("to:me",StringComparison.OrdinalIgnoreCase)?card.Transfer?.IncomingFrom is not null:(card.Name+" "+card.Transfer?.Search?.Text).Contains(t,StringComparison.OrdinalIgnoreCase));
}
