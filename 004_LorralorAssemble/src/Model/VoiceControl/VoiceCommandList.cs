/*
 * Keeps voice commands in a plain array, and every add, resize or removal replaces it with a new
 * resized copy, so Count is the array length. Clear and Dispose dispose the contained commands,
 * while Create, AdjustCountNew and RemoveAt drop entries without disposing them.
 */
using System;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.VoiceControl {
  public class VoiceCommandList : ISerializableList, IDisposable {
    public VoiceCommand[] Values;

    public VoiceCommandList() {
      Values = new VoiceCommand[0];
    }

    public Array Array {
      get {
        return Values;
      }
    }

    public int Count {
      get {
        return Values.Length;
      }
    }

    public void Add(VoiceCommand item) {
      AdjustCountNew(Count + 1);
      Values[Count - 1] = item;
    }

    /// <summary>
    /// Copies entries up to the new length and pads with new VoiceCommands; e.g. 2 entries resized
    /// to 4 keep both and gain 2, resized to 1 keep only the first.
    /// </summary>
    public void AdjustCountNew(int iLengthNew) {
      if (iLengthNew == Values.Length) return;
      VoiceCommand[] lsTempNew = new VoiceCommand[iLengthNew];
      for (int i = 0; i < iLengthNew; i++) {
        if (i < Values.Length) {
          lsTempNew[i] = Values[i];
        } else {
          lsTempNew[i] = new VoiceCommand();
        }
      }
      Values = lsTempNew;
    }

    public void RemoveAt(int iRemove) {
      if (iRemove >= Values.Length || iRemove < 0) {
        return;
      }
      // Entries before iRemove are copied and later ones shift down one, e.g. removing index 1
      // from [a, b, c] gives [a, c].
      VoiceCommand[] lsTempNew = new VoiceCommand[Values.Length - 1];
      for (int i = 0; i < iRemove; i++) {
        lsTempNew[i] = Values[i];
      }
      int iTotal = lsTempNew.Length;
      for (int j = iRemove; j < iTotal; j++) {
        lsTempNew[j] = Values[j + 1];
      }
      Values = lsTempNew;
    }

    public void Remove(VoiceCommand item) {
      for (int i = 0; i < Count; i++) {
        // Matches by reference and removes only the first match.
        if (object.ReferenceEquals((object)Values[i], item)) {
          RemoveAt(i);
          return;
        }
      }
    }

    public void Create(int iLength) {
      Values = new VoiceCommand[iLength];
      for (int i = 0; i < iLength; i++) {
        Values[i] = new VoiceCommand();
      }
    }

    public void Clear() {
      DisposeAll();
      Values = new VoiceCommand[0];
    }

    private void DisposeAll() {
      for (int i = Values.Length - 1; i >= 0; i--) {
        Values[i].Dispose();
      }
    }

    public void Dispose() {
      if (Values == null) {
        return;
      }
      for (int i = 0; i < Values.Length; i++) {
        Values[i].Dispose();
        Values[i] = null;
      }
      Values = null;
    }
  }
}
