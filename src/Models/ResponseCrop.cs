/*
 * Carries an outcome: a success flag, an item id and untyped errors.
 */
namespace Brivenia.Optimizely.Models;

public class ResponseCrop
 {
     public virtual bool Success { get; set; }
     public int ItemId { get; set; }
     public object Errors { get; set; }
 }
