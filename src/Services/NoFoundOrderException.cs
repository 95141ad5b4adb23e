using System;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

public class NoFoundOrderException : Exception {
  /// <summary>
  /// Constructor
  /// </summary>
  public NoFoundOrderException() : base() { }

  /// <summary>
  /// Constructs an instance from an informative message
  /// </summary>
  /// <param name="message">informative message</param>
  public NoFoundOrderException(string message) : base(message) { }

  /// <summary>
  /// Constructs an instance from an informative message and an instance of an exception class that was thrown earlier
  /// </summary>
  /// <param name="message">informative message</param>
  /// <param name="err">exception that was thrown earlier</param>
  public NoFoundOrderException(string message, Exception err) : base(message, err) { }
}
