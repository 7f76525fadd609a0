/*
 * Holds one numbered extra shortcut bar as a list of 24 slots, of which only the first SlotCount
 * are in use. Static helpers build a bar's title and surface name from its number. Fix pads or
 * trims Slots back to exactly 24 and clamps SlotCount into 1–24.
 */
using System;
using System.Collections.Generic;

namespace EvriTro.Plugin.LordeMex.Model;

/// <summary>
/// One extra shortcut bar, numbered <see cref="FirstNumber"/>–<see cref="LastNumber"/>.
/// Each one is shown on its own surface <c>window:bar2</c>–<c>window:bar4</c>.
/// </summary>
internal sealed class ExtraBar
{
   public const int Max = 3;
   public const int FirstNumber = 2;
   public const int LastNumber = 4;

   public const int SlotsMin = 1;
   public const int SlotsMax = 24;
   public const int DefaultSlots = 10;

   public int Number;

   /// <summary>How many <see cref="Slots"/> are in use. The rest are kept.</summary>
   public int SlotCount = DefaultSlots;

   /// <summary>
   /// Every slot up to SlotsMax is allocated, so lowering SlotCount keeps the contents of the
   /// hidden slots.
   /// </summary>
   public List<DefSlot> Slots = NewSlots();

   public ExtraBar(int number) => Number = number;

   public static string TitleOf(int number) => "Shortcuts " + number.ToString(System.Globalization.CultureInfo.InvariantCulture);
   public static string SurfaceOf(int number) => "window:bar" + number.ToString(System.Globalization.CultureInfo.InvariantCulture);
   public static bool ValidNumber(int number) => number >= FirstNumber && number <= LastNumber;

   public string Title => TitleOf(Number);

   /// <summary>
   /// Counts non-empty slots across the whole list, including those beyond SlotCount.
   /// </summary>
   public int Filled
   {
      get
      {
         var n = 0;
         foreach (var sl in Slots)
            if (!sl.Empty) n++;
         return n;
      }
   }

   public static List<DefSlot> NewSlots()
   {
      var list = new List<DefSlot>(SlotsMax);
      for (int i = 0; i < SlotsMax; i++) list.Add(new DefSlot());
      return list;
   }

   public void Fix()
   {
      while (Slots.Count < SlotsMax) Slots.Add(new DefSlot());
      // For example, 30 slots drops the 6 starting at index 24.
      if (Slots.Count > SlotsMax) Slots.RemoveRange(SlotsMax, Slots.Count - SlotsMax);
      // For example, 0 becomes 1 and 30 becomes 24.
      SlotCount = Math.Clamp(SlotCount, SlotsMin, SlotsMax);
   }
}
