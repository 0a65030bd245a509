// Example: notes written, read and cached through RepositoryAccessCached, at the server address given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Automate.HttpClients;
using EvvaLin.Repositories;
using EvvaLin.RepositoryAccess;

// args[0] must be the server's base address; a missing argument throws before anything is sent.
var repoAccess = new RepositoryAccessCached(new AutomateHttpClient(args[0]));
// The empty Note only supplies the Copy and GetId logic; the cache file lives in the temp folder,
// so a later run can find it again.
repoAccess.RegisterCache(new EntityCache<Note>(new Note(), Path.Combine(Path.GetTempPath(), "Note.json")));
repoAccess.OnEntitiesAddedToCache += state => Console.WriteLine($"added to cache: {state.EntityType.Name} {string.Join(", ", state.Ids)}");
repoAccess.OnEntitiesRemovedFromCache += state => Console.WriteLine($"removed from cache: {state.EntityType.Name} {string.Join(", ", state.Ids)}");
// Lists each note the cache currently holds as "id text", separated by semicolons.
void Print(string title) => Console.WriteLine($"{title}: {string.Join("; ", repoAccess.GetAllCached<Note>().Select(n => $"{n.Id} {n.Text}"))}");

// No Id is set on the new notes; the ids used below come from the notes the call returns.
var first = await repoAccess.AddAsync(new Note { Text = "first" }, new RepositoryAddOptions());
var second = await repoAccess.AddAsync(new Note { Text = "second" }, new RepositoryAddOptions());
await repoAccess.GetByIdsAsync<Note>(new List<string> { first.Id, second.Id }, new RepositoryQueryOptions());
// Only the Text property is named in the patch, so only that field is sent as a change.
await repoAccess.PatchAsync<Note>(first.Id, new RepositoryPatchOptions { Changes = { ["Text"] = "first, patched" } });
// The local object is changed first, and then the whole note is sent as the replacement.
second.Text = "second, updated";
await repoAccess.UpdateAsync(second, new RepositoryUpdateOptions());
await repoAccess.DeleteAsync<Note>(second.Id, new RepositoryDeleteOptions());
Print("cache");

// The notes are written to Note.json and the memory is emptied before reading them back, so the
// "cleared" and "loaded" lines show each step.
repoAccess.SaveRegisteredCaches();
repoAccess.ClearCacheEntity<Note>();
Print("cleared");
repoAccess.LoadRegisteredCaches();
Print("loaded");

public class Note : ICacheableEntity<Note>
{
    public string Id { get; set; }

    public string Text { get; set; }

    /// <summary>
    /// The instance this is called on is not used; a new Note is built from src, so cache and
    /// callers hold separate objects.
    /// </summary>
    public Note Copy(Note src)
    {
        return new Note { Id = RepositoryAccessHelper.StringCopy(src.Id), Text = RepositoryAccessHelper.StringCopy(src.Text) };
    }

    public string GetId(Note entity)
    {
        return entity.Id;
    }
}
