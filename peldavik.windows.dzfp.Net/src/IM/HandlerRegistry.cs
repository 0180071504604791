/*
 * Maps message classes to the handler that executes them. Registering again for the same type
 * replaces the earlier handler, and resolving an unregistered type throws KeyNotFoundException
 * with the type name.
 */
using System;
using System.Collections.Generic;

namespace peldavik.windows.dzfp.Net.IM
{
    /// <summary>
    /// 消息类型 -> 处理器
    /// </summary>
    public class HandlerRegistry
    {
        /// <summary>
        /// A plain Dictionary without locking, keyed by the exact message class.
        /// </summary>
        private readonly Dictionary<Type, IMessageHandler> handlers = new Dictionary<Type, IMessageHandler>();

        public void RegisterInstance<TMsg>(IMessageHandler handler)
        {
            handlers[typeof(TMsg)] = handler;
        }

        public IMessageHandler ResolveInstance(Type messageType)
        {
            if (!handlers.TryGetValue(messageType, out var handler))
            {
                throw new KeyNotFoundException("未注册的消息类型：" + messageType.Name);
            }
            return handler;
        }
    }
}
