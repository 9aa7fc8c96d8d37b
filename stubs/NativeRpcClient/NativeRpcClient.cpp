// Stand-in for the native library NativeRpcClient and the RPC service host behind it, which are a
// Windows component of the device and can't be had here. It exports the eight functions that
// src/NativeMethods.cs imports and answers every call in-process: it hosts one service module per
// endpoint of RpcClient's constants, routes through the router endpoint, echoes messages and
// buffers back, and never talks to a device. Built into libNativeRpcClient.so by
// NativeRpcClient.targets.

#include <cstdlib>
#include <cstring>
#include <mutex>
#include <set>
#include <string>

typedef void (*CommandCallback)(const char16_t* data);
typedef void (*CommandDataCallback)(const void* data, unsigned size);

extern "C" void* RpcUserAllocMem(unsigned size);

namespace
{
    const int kSuccess = 0;
    const int kInvalidHandle = 6;                       // ERROR_INVALID_HANDLE
    const int kServerUnavailable = 1722;                // RPC_S_SERVER_UNAVAILABLE
    const int kInvalidModuleName = 0x60000005;          // ServiceHostErrors.HpServiceHostInvalidModuleName
    const unsigned kRouterGetEndpoint = 0x10;
    const char16_t kRouterService[] = u"RouterService";
    const char16_t kVersion[] = u"1.0";

    struct Endpoint
    {
        const char16_t* name;
        const char16_t* service;    // the module it hosts
    };

    // The router comes first; it hosts RouterService and passes on calls for every other service.
    const Endpoint kEndpoints[] =
    {
        { u"HPDeviceFrameworkRpcEndpoint", kRouterService },
        { u"HPSysInfoRpcEndpoint", u"SysInfo" },
        { u"HPAppHelperRpcEndpoint", u"AppHelper" },
        { u"HPNetworkRpcEndpoint", u"Network" },
        { u"HPOmenRpcEndpoint", u"Omen" },
        { u"HPDiagnosticsRpcEndpoint", u"Diagnostics" },
        { u"HPAnalyticsRpcEndpoint", u"Analytics" },
        { u"HPPerfAdvisorRpcEndpoint", u"PerfAdvisor" },
    };
    const Endpoint* const kRouter = &kEndpoints[0];

    struct Connection
    {
        const Endpoint* endpoint;
    };

    std::mutex connectionsLock;
    std::set<Connection*> connections;

    std::u16string Text(const char16_t* s)
    {
        return s == nullptr ? std::u16string() : std::u16string(s);
    }

    const Endpoint* FindEndpoint(const std::u16string& name, bool byService)
    {
        for (const Endpoint& e : kEndpoints)
        {
            if (name == (byService ? e.service : e.name))
            {
                return &e;
            }
        }
        return nullptr;
    }

    const Endpoint* FindConnection(void* contextHandle)
    {
        std::lock_guard<std::mutex> guard(connectionsLock);
        auto it = connections.find(static_cast<Connection*>(contextHandle));
        return it == connections.end() ? nullptr : (*it)->endpoint;
    }

    // An endpoint serves its own module; the router also serves every known module.
    bool Serves(const Endpoint* endpoint, const std::u16string& service)
    {
        return service == endpoint->service || (endpoint == kRouter && FindEndpoint(service, true) != nullptr);
    }

    void* Copy(const void* data, size_t size)
    {
        void* block = RpcUserAllocMem(static_cast<unsigned>(size));
        if (block != nullptr && size > 0)
        {
            std::memcpy(block, data, size);
        }
        return block;
    }

    char16_t* CopyString(const std::u16string& s)
    {
        return static_cast<char16_t*>(Copy(s.c_str(), (s.size() + 1) * sizeof(char16_t)));
    }

    void ReportProgress(CommandCallback cb, const std::u16string& service, unsigned command)
    {
        if (cb != nullptr)
        {
            std::string digits = std::to_string(command);
            cb((service + u": command " + std::u16string(digits.begin(), digits.end())).c_str());
        }
    }

    // Reads the JSON string value of key from a flat JSON object; empty when the key is missing.
    std::u16string JsonStringValue(const std::u16string& json, const std::u16string& key)
    {
        size_t at = json.find(u"\"" + key + u"\"");
        if (at == std::u16string::npos)
        {
            return std::u16string();
        }
        at = json.find(u'"', json.find(u':', at + key.size() + 2));
        std::u16string value;
        for (size_t i = at + 1; at != std::u16string::npos && i < json.size() && json[i] != u'"'; i++)
        {
            if (json[i] == u'\\' && i + 1 < json.size())
            {
                i++;
                if (json[i] == u'u' && i + 4 < json.size())
                {
                    value += static_cast<char16_t>(std::strtoul(std::string(json.begin() + i + 1, json.begin() + i + 5).c_str(), nullptr, 16));
                    i += 4;
                    continue;
                }
            }
            value += json[i];
        }
        return value;
    }

    // The reply of a string command: the router names a service's endpoint, and every service
    // answers {"result":MESSAGE}.
    int StringCommand(const Endpoint* endpoint, const std::u16string& service, unsigned command,
        const std::u16string& message, std::u16string& reply)
    {
        if (!Serves(endpoint, service))
        {
            return kInvalidModuleName;
        }
        if (service == kRouterService && command == kRouterGetEndpoint)
        {
            const Endpoint* target = FindEndpoint(JsonStringValue(message, u"svcProvider"), true);
            if (target == nullptr || target == kRouter)
            {
                return kInvalidModuleName;
            }
            reply = u"{\"endpoint\":\"" + std::u16string(target->name) + u"\"}";
            return kSuccess;
        }
        reply = u"{\"result\":" + message + u"}";
        return kSuccess;
    }
}

extern "C"
{
    void* RpcUserAllocMem(unsigned size)
    {
        return std::malloc(size == 0 ? 1 : size);
    }

    void RpcUserFreeMem(void* ptr)
    {
        std::free(ptr);
    }

    int OpenRpcConnection(const char16_t* endpoint, const char16_t* clientId, int serverInfoSize,
        char16_t* serverInfo, void** handleBinding, void** contextHandle)
    {
        (void)clientId;
        const Endpoint* e = FindEndpoint(Text(endpoint), false);
        if (e == nullptr)
        {
            return kServerUnavailable;
        }
        Connection* connection = new Connection { e };
        {
            std::lock_guard<std::mutex> guard(connectionsLock);
            connections.insert(connection);
        }
        *handleBinding = connection;
        *contextHandle = connection;
        if (serverInfo != nullptr && serverInfoSize > 0)
        {
            std::u16string info = u"{\"Version\":\"" + std::u16string(kVersion) + u"\"}";
            info = info.substr(0, serverInfoSize - 1);
            std::memcpy(serverInfo, info.c_str(), (info.size() + 1) * sizeof(char16_t));
        }
        return kSuccess;
    }

    int CloseRpcConnection(void** handleBinding, void** contextHandle)
    {
        Connection* connection = static_cast<Connection*>(*contextHandle);
        {
            std::lock_guard<std::mutex> guard(connectionsLock);
            if (connections.erase(connection) == 0)
            {
                return kInvalidHandle;
            }
        }
        delete connection;
        *handleBinding = nullptr;
        *contextHandle = nullptr;
        return kSuccess;
    }

    int RpcExecuteCommand(void* contextHandle, const char16_t* serviceProvider, unsigned command,
        const char16_t* message, CommandCallback cb, char16_t** result)
    {
        const Endpoint* endpoint = FindConnection(contextHandle);
        if (endpoint == nullptr)
        {
            return kInvalidHandle;
        }
        std::u16string reply;
        int status = StringCommand(endpoint, Text(serviceProvider), command, Text(message), reply);
        if (status == kSuccess)
        {
            ReportProgress(cb, Text(serviceProvider), command);
            *result = CopyString(reply);
        }
        return status;
    }

    int RpcExecuteCommandBinary(void* contextHandle, const char16_t* serviceProvider, unsigned command,
        unsigned inBufSize, const void* inBuf, CommandCallback cb, unsigned* outBufSize, void** outBuf)
    {
        const Endpoint* endpoint = FindConnection(contextHandle);
        if (endpoint == nullptr)
        {
            return kInvalidHandle;
        }
        if (!Serves(endpoint, Text(serviceProvider)))
        {
            return kInvalidModuleName;
        }
        ReportProgress(cb, Text(serviceProvider), command);
        *outBufSize = inBufSize;
        *outBuf = inBufSize == 0 ? nullptr : Copy(inBuf, inBufSize);
        return kSuccess;
    }

    int RpcExecuteCommandEx(void* contextHandle, const char16_t* serviceProvider, unsigned command,
        const char16_t* message, unsigned inBufSize, const void* inBuf, CommandCallback cb,
        CommandDataCallback cdb, char16_t** outString, unsigned* outBufSize, void** outBuf)
    {
        std::u16string reply;
        const Endpoint* endpoint = FindConnection(contextHandle);
        int status = endpoint == nullptr ? kInvalidHandle
            : StringCommand(endpoint, Text(serviceProvider), command, Text(message), reply);
        if (status == kSuccess)
        {
            *outString = CopyString(reply);
            status = RpcExecuteCommandBinary(contextHandle, serviceProvider, command, inBufSize, inBuf, cb, outBufSize, outBuf);
            if (cdb != nullptr)
            {
                cdb(inBuf, inBufSize);
            }
        }
        return status;
    }

    int RpcExecuteUniCommand(void* contextHandle, const char16_t* serviceProvider, unsigned command,
        unsigned inBufType, unsigned inBufSize, const void* inBuf, CommandCallback cb,
        CommandDataCallback cdb, unsigned* outBufType, unsigned* outBufSize, void** outBuf)
    {
        int status = RpcExecuteCommandBinary(contextHandle, serviceProvider, command, inBufSize, inBuf, cb, outBufSize, outBuf);
        if (status == kSuccess)
        {
            *outBufType = inBufType;
            if (cdb != nullptr)
            {
                cdb(inBuf, inBufSize);
            }
        }
        return status;
    }
}
