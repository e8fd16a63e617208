/*
 * Static helpers: file-name splitting, saving and loading bytes under the local application-data
 * folder, a device-and-app identifier string, and theme switching. MigrateModels renames old
 * per-model files to version-specific names and uses a static flag to stop overlapping runs. The
 * numeric helpers serve detection output: Softmax and Sigmoid turn raw scores into probabilities,
 * and NonMaxSuppression uses IntersectionOverUnion to drop boxes that overlap a higher-scoring
 * one.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;

using Xamarin.Forms;
using Xamarin.Essentials;

using Garvorio.Models;
using Garvorio.Services;
using Garvorio.Styles;

using Rectangle = Garvorio.Models.Rectangle;

namespace Garvorio.Utils
{
  public static class Utils
  {
    /// <summary>
    /// Set while a migration runs, so an overlapping call returns at once instead of moving the
    /// same files again.
    /// </summary>
    static bool migrating = false;
    public static string BaseUrl => Environment.GetEnvironmentVariable("GARVORIO_API_URL") ?? "https://api.vision-models.example/api/v1";
    
    public static string FilenameFromPath(string path)
    {
      // Only '/' counts as a separator: "a/b/c.txt" gives "c.txt", and a path with no slash is
      // returned whole.
      var split = path.Split('/');
      return split[(split.Length - 1)];
    }

    public static string GetFilename(string fullFilename)
    {
      return fullFilename.Split('.')[0];
    }

    public static string GetExtension(string fullFilename)
    {
      // Takes the part between the first and second dot, so "photo.jpg" gives "jpg"; a name with
      // no dot throws IndexOutOfRangeException.
      return fullFilename.Split('.')[1];
    }

    public static string GetInferenceHost()
    {
      // Platform, idiom, device type, manufacturer, model and OS version are joined with hyphens;
      // app name, version and build follow.
      string host = $"app-{DeviceInfo.Platform}-{DeviceInfo.Idiom}-{DeviceInfo.DeviceType}-{DeviceInfo.Manufacturer}-{DeviceInfo.Model}-{DeviceInfo.VersionString}-";
      host += AppInfo.Name + "-" + AppInfo.VersionString + "-" + AppInfo.BuildString;
      return host;
    }

    public static async Task SaveFile(string filename, Stream stream)
    {
      // The whole stream is buffered in memory, then written through the byte-array overload.
      byte[] data = await StreamToBytes(stream);
      await SaveFile(filename, data);
    }

    public static async Task SaveFile(string filename, byte[] data)
    {
      var path = StoragePathFromFile(filename);
      // Create replaces an existing file rather than appending to it.
      using (var SourceStream = File.Open(path, FileMode.Create))
      {
          await SourceStream.WriteAsync(data, 0, data.Length);
      }
    }

    public static byte[] LoadFile(string filename)
    {
      var path = StoragePathFromFile(filename);
      return File.ReadAllBytes(path);
    }

    public static async Task<byte[]> StreamToBytes(Stream stream)
    {
      using (MemoryStream memoryStream = new MemoryStream())
      {
        await stream.CopyToAsync(memoryStream);
        return memoryStream.ToArray();
      }
    }

    public static string StoragePathFromFile(string filename)
    {
      var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      return System.IO.Path.Combine(path, filename);
    }
    
    public static async Task MigrateModels()
    {
      if (migrating)
      {
        return;
      }
      migrating = true;
      
      List<Model> models = await DependencyService.Get<Database>().GetAllAsync<Model>();
      
      foreach (Model model in models)
      {
        if (! string.IsNullOrEmpty(model.ActiveVersionId))
        {
          // iOS
          if (Device.RuntimePlatform == "iOS")
          {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The iOS model is a .mlmodelc directory named by model id; when present, it is moved
            // to the path CompiledFileName gives for the active version.
            var currentModelName = Path.Combine(path, model.Id + ".mlmodelc");

            if (Directory.Exists(currentModelName))
            {
              Directory.Move(currentModelName, model.CompiledFileName(model.ActiveVersionId));
            }
          }

          // Android
          if (Device.RuntimePlatform == "Android")
          {
            // Android looks in MyDocuments, not LocalApplicationData; the .tflite model and .txt
            // labels are each moved only if present.
            var path = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var currentModelName = Path.Combine(path, model.Id + ".tflite");

            if (File.Exists(currentModelName))
            {
                File.Move(currentModelName, model.DownloadFileName(model.ActiveVersionId));
            }

            var currentLabels = Path.Combine(path, model.Id + ".txt");

            if (File.Exists(currentLabels))
            {
                File.Move(currentLabels, model.LabelsFileName(model.ActiveVersionId));
            }
          }

          if (model.IsInstalled(model.ActiveVersionId))
          {
            model.InstalledVersionId = model.ActiveVersionId;
          }
        }
      }

      // The flag is cleared and the models_migrated preference recorded only when at least one
      // model was read.
      if (models.Count > 0)
      {
        migrating = false;
        Preferences.Set("models_migrated", true);
      }
    }

    public static bool PlatformBool(bool iOS = false, bool droid = false)
    {
      // Every platform other than Android receives the iOS value.
      if (Device.RuntimePlatform == "Android")
      {
        return droid;
      }
      else
      {
        return iOS;
      }
    }

    public static void SetTheme()
    {
      // Update styling
      if (Application.Current.RequestedTheme == OSAppTheme.Dark)
      {
        Application.Current.Resources = new DarkTheme();
      }
      else
      {
        Application.Current.Resources = new LightTheme();
      }
    }

    public static float[] Softmax(float[] inputs)
    {
        // Each input is exponentiated and divided by the sum: [0, 0] gives [0.5, 0.5], and an
        // empty array gives an empty result.
        float sum = inputs.Sum(x => (float)Math.Exp(x));
        return inputs.Select(x => (float)Math.Exp(x) / sum).ToArray();
    }

    // Sigmoid function
    public static float Sigmoid(float value)
    {
        return 1f / (1f + (float)Math.Exp(-value));
    }

    public static float IntersectionOverUnion(Rectangle a, Rectangle b)
    {
        var areaA = a.Area;
        var areaB = b.Area;

        var x1 = Math.Max(a.XMin, b.XMin);
        var y1 = Math.Max(a.YMin, b.YMin);
        var x2 = Math.Min(a.XMax, b.XMax);
        var y2 = Math.Min(a.YMax, b.YMax);

        // Clamping at 0 gives disjoint boxes zero overlap; for (0,0)-(2,2) and (1,1)-(3,3) the
        // intersection is 1, and if Area gives 4 for each, the result is 1/7, about 0.143.
        double intersectionArea = Math.Max(y2 - y1, 0) * Math.Max(x2 - x1, 0);

        return (float)(intersectionArea / (areaA + areaB - intersectionArea));
    }

    // Returns list of boxes limited to the limit value, not including boxes
    // that overlap more than a given threshold amount.
    public static List<Box> NonMaxSuppression(List<Box> boxes, int limit, float threshold)
    {
        var result = new List<Box>();

        // Flags are indexed by position in the score-sorted order, not the input list; true means
        // the box is still a candidate.
        var boxIndices = new bool[boxes.Count];

        var remainingBoxes = boxIndices.Length;
        for (var i = 0; i < boxIndices.Length; i++)
        {
            boxIndices[i] = true;
        }

        var sortedBoxes = boxes.OrderByDescending(b => b.Score);

        var boxCount = sortedBoxes.Count();
        for (var i = 0; i < boxCount; i++)
        {
            if (boxIndices[i])
            {
                var box = sortedBoxes.ElementAt(i);
                result.Add(box);

                // The limit is checked after adding, so a limit of 1 or less still returns the top
                // box.
                if (result.Count() >= limit) break;

                // With threshold 0.5 and scores 0.9, 0.8, 0.7, where the 0.8 box overlaps the 0.9
                // box at IoU 0.6, the 0.8 box is cleared here, and the result is 0.9 then 0.7.
                for (var j = i + 1; j < boxCount; j++)
                {
                    var otherBox = sortedBoxes.ElementAt(j);
                    // A box already cleared is not counted again.
                    if (boxIndices[j] && IntersectionOverUnion(box.Rectangle, otherBox.Rectangle) > threshold)
                    {
                        boxIndices[j] = false;
                        remainingBoxes--;

                        // This break leaves only the inner loop; the outer loop skips cleared
                        // boxes by their flags.
                        if (remainingBoxes <= 0) break;
                    }
                }
            }
        }
        return result;
    }
    
  }
}
