/*
 * Keeps player settings as JSON in a file named like Association.FileName with a .json extension.
 * Read deserializes that file and then clears IsChanged, because the property setters mark the
 * object changed as the data is loaded. Every setter sets IsChanged only when the value really
 * differs, and Save writes only when that flag is set. Disabled is the serialized string form of
 * DisabledEnum, and ToString joins the disabled and preferred device settings into one summary
 * line.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace PureAudioPlayer.Console
{
  [DataContract]
  public class Config
  {
    [IgnoreDataMember]
    protected eType _disabled;

    [IgnoreDataMember]
    protected bool IsChanged;

    [IgnoreDataMember]
    protected bool _showTracks;

    [IgnoreDataMember]
    protected string _skipVersion;

    public static readonly string Filename = Path.ChangeExtension(Association.FileName, ".json");
    public static readonly DataContractJsonSerializer Serializer = new DataContractJsonSerializer(typeof(Config));

    /// <summary>
    /// Returns true when nothing changed or the write succeeded, and false on any exception,
    /// leaving IsChanged set so a later call tries again.
    /// </summary>
    public bool Save()
    {
      if (!IsChanged)
        return true;
      try
      {
        using (var ms = new MemoryStream())
        {
          Serializer.WriteObject(ms, this);
          // When every member is omitted the JSON is just "{}", two bytes, so the file is deleted
          // rather than kept empty.
          if (ms.Position == 2)
            File.Delete(Filename);
          else
            File.WriteAllBytes(Filename, ms.ToArray());
        }
        IsChanged = false;
        return true;
      }
      catch { }
      return false;
    }

    public static Config Read(Action<string> error)
    {
      try
      {
        // A missing file or any read or parse failure returns null; a failure's message goes to
        // error when one is given.
        if (File.Exists(Filename))
          using (var ms = new MemoryStream(File.ReadAllBytes(Filename)))
          {
            var config = (Config)Serializer.ReadObject(ms);
            // A stored "SampleRate":{} would load as an object with all three arrays null; it is
            // dropped so the next save omits it.
            if (config.SampleRate != null && config.SampleRate.PCM == null &&
                config.SampleRate.DSD == null && config.SampleRate.DoP == null)
              config.SampleRate = null;
            config.IsChanged = false;
            return config;
          }
      }
      catch (Exception ex)
      {
        error?.Invoke(ex.Message);
      }
      return null;
    }

    [IgnoreDataMember]
    public eType DisabledEnum
    {
      get { return _disabled; }
      // Also stores the name through Disabled so the serialized value follows the enum.
      protected set
      {
        if (value == _disabled)
          return;
        _disabled = value;
        Disabled = value.ToString();
        IsChanged = true;
      }
    }

    [DataMember(EmitDefaultValue = false)]
    [DefaultValue(false)]
    public bool ShowTracks
    {
      get { return _showTracks; }
      set
      {
        if (value == _showTracks)
          return;
        _showTracks = value;
        IsChanged = true;
      }
    }

    [DataMember(EmitDefaultValue = false)]
    [DefaultValue(null)]
    public string SkipVersion
    {
      get { return _skipVersion; }
      set
      {
        if (value == _skipVersion)
          return;
        // Blank or whitespace text is stored as null so the member is left out of the JSON.
        if (string.IsNullOrWhiteSpace(value))
          value = null;
        _skipVersion = value;
        IsChanged = true;
      }
    }

    public enum eType
    {
      None,
      Asio,
      Wasapi
    }

    [DataMember(EmitDefaultValue = false)]
    [DefaultValue(null)]
    public string Asio { get; protected set; }

    [DataMember(EmitDefaultValue = false)]
    [DefaultValue(null)]
    public string Wasapi { get; protected set; }

    [DataMember(EmitDefaultValue = false)]
    [DefaultValue(null)]
    protected string Disabled
    {
      get { return _disabled != eType.None ? _disabled.ToString() : null; }
      // Parses case-insensitively, so "asio" becomes Asio; text that matches no name leaves
      // _disabled unchanged, and this path never sets IsChanged.
      set
      {
        foreach (var type in Enum.GetValues(typeof(eType)).OfType<eType>())
          if (string.Compare(value, type.ToString(), true) == 0)
          {
            _disabled = type;
            break;
          }
      }
    }

    [DataContract]
    public class SampleRates
    {
      [IgnoreDataMember]
      protected IDictionary<WaveFormatEncoding, int[]> _values;

      [DataMember(EmitDefaultValue = false)]
      [DefaultValue(null)]
      public int[] PCM;

      [DataMember(EmitDefaultValue = false)]
      [DefaultValue(null)]
      public int[] DSD;

      [DataMember(EmitDefaultValue = false)]
      [DefaultValue(null)]
      public int[] DoP;

      [IgnoreDataMember]
      public IDictionary<WaveFormatEncoding, int[]> Values
      { 
        get
        {
          // The dictionary is built once and holds the arrays PCM, DSD and DoP referenced at that
          // moment, so assigning a new array to a field later isn't seen through Values.
          if (_values == null)
            _values = new Dictionary<WaveFormatEncoding, int[]>(3) {
                { WaveFormatEncoding.Pcm, PCM },
                { WaveFormatEncoding.DSD, DSD },
                { WaveFormatEncoding.DoP, DoP },
              };
          return _values;
        } 
      }
    }

    [DataMember(EmitDefaultValue = false)]
    [DefaultValue(null)]
    public SampleRates SampleRate { get; protected set; }

    public override string ToString()
    {
      string prefformat(eType type, string device) =>
        string.Format("{0} preferred '{1}'", type, device);

      // Example: Asio disabled with Asio "A" and Wasapi "W" gives "Asio disabled, Wasapi preferred
      // 'W'"; a disabled type's preferred device is skipped.
      string[] values = new[] {
          _disabled != eType.None ? DisabledEnum.ToString() + " disabled" : null,
          !string.IsNullOrWhiteSpace(Asio) && _disabled != eType.Asio ? prefformat(eType.Asio, Asio) : null,
          !string.IsNullOrWhiteSpace(Wasapi) && _disabled != eType.Wasapi ? prefformat(eType.Wasapi, Wasapi) : null,
        };

      return string.Join(", ", values.Where(p => p != null));
    }
  }
}
