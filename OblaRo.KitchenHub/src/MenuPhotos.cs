/*
 * Reads one menu photo from disk, checks its name, location, size and decoded image, and returns
 * the bytes with their content type and lowercase hex SHA-256. ReadAsync keeps the file directly
 * inside an image root that has no links on its path, copies it under a running size cap, then
 * decodes it on the thread pool with at most two decodes at a time.
 */
using SkiaSharp;
namespace OblaRo.KitchenHub;
public sealed record MenuPhotoBytes(int ProductId,byte[] Bytes,string ContentType,string Extension,string Sha256);
public static class MenuPhotoFiles
{ private static readonly SemaphoreSlim Decoders=new(2,2);
 public const int MaximumBytes=1999999;
 public static async Task<MenuPhotoBytes> ReadAsync(MenuPhotoReference source,CancellationToken ct=default)
 {
  string file=source.FileName??string.Empty;
  // Separators, colons and wildcards are rejected, so the name stays a bare file name.
  if(string.IsNullOrWhiteSpace(file) || file.Any(c=>char.IsControl(c)||"/\\:<>\"|?*".Contains(c)))
   throw Error("menu_photo_path_not_allowed");
  string extension=Path.GetExtension(file).ToLowerInvariant();
  if(extension!=".jpg"&&extension!=".png") throw Error("menu_photo_extension_invalid");
  string directory=Path.TrimEndingDirectorySeparator(Path.GetFullPath(source.ImageRoot)), path=Path.GetFullPath(Path.Combine(directory,file));
  // The resolved parent must equal the root exactly, so only files directly inside it pass.
  if(!HasNoLinks(directory) || !string.Equals(Path.GetDirectoryName(path),directory,StringComparison.Ordinal))
   throw Error("menu_photo_path_not_allowed");
  var info=new FileInfo(path);
  if(!info.Exists) throw Error("menu_photo_missing");
  if(info.Length<0 || info.Length>MaximumBytes) throw Error("menu_photo_size_invalid");
  byte[] bytes;
  using(var input=info.OpenRead()){
   await using var output=new MemoryStream(checked((int)info.Length));
   byte[] chunk=new byte[81920];
   while(true){
    int count=await input.ReadAsync(chunk,ct).ConfigureAwait(false);
    if(count==0) break;
    // The size is checked again for each chunk because the file may grow after the length check:
    // 1,999,990 bytes already held plus a 10-byte chunk throws.
    if(output.Length>MaximumBytes-count) throw Error("menu_photo_size_invalid");
    await output.WriteAsync(chunk.AsMemory(0,count),ct).ConfigureAwait(false);
   }
   bytes=output.ToArray();
  }
  // The slot is released even when validation throws or is cancelled.
  await Decoders.WaitAsync(ct).ConfigureAwait(false);
  try{await Task.Run(()=>ValidateImage(bytes,extension),ct).ConfigureAwait(false);}
  finally{Decoders.Release();}
  return new(source.ProductId,bytes,extension==".png"?"image/png":"image/jpeg",extension,Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant());
 }
 private static void ValidateImage(byte[] bytes,string extension)
 {
  using var data=SKData.CreateCopy(bytes);
  using var codec=SKCodec.Create(data);
  // The decoded format must match the extension, so a PNG named .jpg is rejected.
  if(codec is null || (extension==".png"?codec.EncodedFormat!=SKEncodedImageFormat.Png:codec.EncodedFormat!=SKEncodedImageFormat.Jpeg))
   throw Error("photo_content_invalid");
  SKImageInfo info=codec.Info;
  // Long math avoids int overflow: 50,000 x 50,000 is 2.5 billion pixels, which is over the 40
  // million cap.
  if(info.Width<=0 || info.Height<=0 || (long)info.Width*info.Height>40_000_000L) throw Error("photo_dimensions_not_supported");
  using var bitmap=new SKBitmap(new SKImageInfo(info.Width,info.Height,SKColorType.Rgba8888,SKAlphaType.Premul));
  if(codec.GetPixels(bitmap.Info,bitmap.GetPixels())!=SKCodecResult.Success) throw Error("photo_content_invalid");
 }
 private static bool HasNoLinks(string path)
 {
  if(string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return false;
  string full=Path.GetFullPath(path), root=Path.GetPathRoot(full)!;
  if((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0) return false;
  string current=root;
  // Each path component is checked from the root down, and any reparse point, such as a symlink,
  // fails the walk.
  foreach(string part in full[root.Length..].Split(new[]{Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar},StringSplitOptions.RemoveEmptyEntries))
  {
   current=Path.Combine(current,part);
   if((File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0) return false;
  }
  return true;
 }
 private static InvalidDataException Error(string code)=>new(code);
}
