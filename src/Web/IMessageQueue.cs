/*
 * Its single member takes an Action to queue for execution.
 */
using System;

namespace WelriFen.Extension.Web;

internal interface IMessageQueue
{
    void Enqueue(Action task);
}
