/*
 * Reads and writes device parameters over Modbus RTU on a serial connection. Reads skip
 * definitions that cannot be read, sort the rest by address and pack them into Read Holding
 * Registers blocks using one of three strategies. Each block is parsed into logical values; a
 * block that fails is rolled back and replaced by default values. Writes send one Write Single
 * Register frame per word. Registers in the 0x0Dxx range or the PD group get a factory password
 * write before access. Device info and the online probe use the same station address, port
 * stabilization and Exchange path.
 */
using System.Diagnostics;
using System.Linq;
using Inverter.Core.Connections;
using Inverter.Core.Devices;
using Inverter.Core.Diagnostics;
using Inverter.Core.Parameters;

namespace Inverter.Protocol.Connections;

public sealed class ServoModbusSerialConnection : SerialPortDeviceConnectionBase, IInverterDeviceInfoReader, ILegacyBaudRateSwitchConnection, IStatusMonitorOptimizedConnection, IParameterGroupOptimizedConnection, IOnlineStateProbeConnection
{
    /// <summary>
    /// Settle time in milliseconds passed to StabilizePort before read sequences and after each
    /// failed block, so a later request starts on a settled port.
    /// </summary>
    private const int ReadChannelStabilizeDelayMilliseconds = 10;
    private const int ReadInterFrameDelayMilliseconds = 5;
    private const int WriteResponseReadTimeoutMilliseconds = 1000;
    /// <summary>
    /// The online probe uses a shorter timeout and fewer retries than normal reads, so an offline
    /// device is detected quickly.
    /// </summary>
    private const int OnlineStateProbeReadTimeoutMilliseconds = 300;
    private const int OnlineStateProbeRetryCount = 1;
    private const ushort OnlineStateProbeBusVoltageAddress = 0x7002;
    /// <summary>
    /// 125 is the largest register quantity a Modbus Read Holding Registers request allows; blocks
    /// outside the PE address range are capped at this size.
    /// </summary>
    private const int MaxWordCountPerRequest = 125;
    /// <summary>
    /// Blocks that start in the PE address range (high byte 0x2F) are capped at 16 words;
    /// ResolveMaxWordCountForAddress chooses between this cap and the general one.
    /// </summary>
    private const int PeGroupMaxWordCountPerRequest = 16;
    private const ushort PeGroupAddressHighByte = 0x2F;
    private const ushort PeGroupStartAddress = 0x2F00;
    private const ushort PeGroupEndAddress = 0x2F1F;
    /// <summary>
    /// Highest logical value EncodePeGroupLogicalValue accepts; it encodes to high byte 255 and low
    /// byte 99.
    /// </summary>
    private const long PeGroupMaximumLogicalWriteValue = 25599;
    /// <summary>
    /// Writing FactoryPasswordValue to this register is done before any access to a
    /// factory-protected parameter (see EnsureFactoryUnlocked).
    /// </summary>
    private const ushort FactoryPasswordAddress = 0x0D00;
    private const ushort FactoryPasswordValue = 0x1CFA;
    /// <summary>
    /// Passed as the product code in LegacyInverterDeviceInfo because this connection reads no
    /// product code register.
    /// </summary>
    private const ushort UnknownProductCode = 0x0000;
    private const ushort ModelCodeAddress = 0x0D01;
    private const ushort PowerSectionAddress = 0x0D03;
    private const ushort FirmwareVersionAddress = 0x0810;
    private const string ModelCodeKey = "ModelCode";
    private const string PowerSectionKey = "PowerSection";
    private const string FirmwareVersionKey = "FirmwareVersion";

    public ServoModbusSerialConnection(ConnectionProfile profile)
        : base(profile)
    {
    }

    /// <summary>
    /// Supplies the base class with the 5 ms read inter-frame delay.
    /// </summary>
    protected override int InterFrameDelayMilliseconds => ReadInterFrameDelayMilliseconds;

    public Task<LegacyInverterDeviceInfo> ReadDeviceInfoAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            // Three ad-hoc read-only definitions. The two PD entries at 0x0D01 and 0x0D03 count as
            // factory protected, so reading them triggers the password write.
            ParameterDefinition[] definitions =
            {
                new(ModelCodeKey, ModelCodeKey, "PD", ModelCodeAddress, 1, 0, ParameterAccess.ReadOnly, ParameterChangeState.Run, string.Empty, string.Empty, false, null, null, null, true),
                new(PowerSectionKey, PowerSectionKey, "PD", PowerSectionAddress, 1, 0, ParameterAccess.ReadOnly, ParameterChangeState.Run, string.Empty, string.Empty, false, null, null, null, true),
                new(FirmwareVersionKey, FirmwareVersionKey, "P8", FirmwareVersionAddress, 1, 0, ParameterAccess.ReadOnly, ParameterChangeState.Run, string.Empty, string.Empty, false, null, null, null, true)
            };

            // Keys are matched case-insensitively. ToDictionary throws if two results share a key.
            Dictionary<string, Inverter.Core.Parameters.ParameterValue> values = ReadDeviceInfoValues(definitions, cancellationToken)
                .ToDictionary(item => item.Key, StringComparer.OrdinalIgnoreCase);
            // GetRequiredDeviceInfoValue throws InvalidOperationException if a value is missing or
            // failed, and OverflowException if it does not fit in a ushort.
            return new LegacyInverterDeviceInfo(
                UnknownProductCode,
                GetRequiredDeviceInfoValue(values, ModelCodeKey),
                GetRequiredDeviceInfoValue(values, PowerSectionKey),
                GetRequiredDeviceInfoValue(values, FirmwareVersionKey));
        }, cancellationToken);
    }

    /// <summary>
    /// Treats the device as online when a one-register read at the bus-voltage address returns a
    /// valid, non-empty response; the register value itself is discarded. Any Exchange or parse
    /// failure propagates to the caller.
    /// </summary>
    public Task ProbeOnlineAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            byte station = GetStationAddress();
            // The port is stabilized before the probe frame so the response is read on a settled
            // port.
            StabilizeModbusReadChannel();
            byte[] request = ModbusRtuFrameCodec.CreateReadHoldingRegistersFrame(station, OnlineStateProbeBusVoltageAddress, 1);
            byte[] response = Exchange(
                request,
                ModbusRtuFrameCodec.GetReadResponseLength(1),
                cancellationToken,
                OnlineStateProbeReadTimeoutMilliseconds,
                OnlineStateProbeRetryCount);
            ushort[] words = ModbusRtuFrameCodec.ParseReadHoldingRegistersResponse(response, station, 1);
            if (words.Length == 0)
            {
                throw new InvalidOperationException("Modbus 在线心跳读取母线电压响应为空。");
            }
        }, cancellationToken);
    }

    public Task SwitchBaudRateAsync(int baudRate, CancellationToken cancellationToken = default)
    {
        return Task.Run(() => SwitchOseBaudRate(baudRate, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Unlike ReadDefinitionsCore, this path has no rollback or default-value fallback: a failing
    /// block throws out of the whole device-info read. For the three device-info definitions,
    /// sorting gives 0x0810, 0x0D01 and 0x0D03. 0x0D03 does not touch 0x0D01's end (0x0D02), so
    /// three separate blocks are read.
    /// </summary>
    private IReadOnlyCollection<ParameterValue> ReadDeviceInfoValues(
        IReadOnlyCollection<ParameterDefinition> definitions,
        CancellationToken cancellationToken)
    {
        byte station = GetStationAddress();
        List<ParameterDefinition> supportedDefinitions = new();
        foreach (ParameterDefinition definition in definitions)
        {
            // Unreadable definitions are dropped here, not replaced with defaults, so
            // GetRequiredDeviceInfoValue would then report them as missing.
            if (!IsReadUnsupported(definition))
            {
                supportedDefinitions.Add(definition);
            }
        }

        // Sorting by address, then key, is required because BuildReadBlocks only merges neighbours
        // in list order.
        supportedDefinitions.Sort((left, right) =>
        {
            int compare = left.Address.CompareTo(right.Address);
            return compare != 0
                ? compare
                : string.Compare(left.Key, right.Key, StringComparison.OrdinalIgnoreCase);
        });

        List<ParameterValue> results = new(supportedDefinitions.Count);
        StabilizeModbusReadChannel();
        foreach (ReadBlock block in BuildReadBlocks(supportedDefinitions, MaxWordCountPerRequest))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each block's exchange runs inside a log scope named after its first and last
            // parameter, e.g. "PD-01" for a single-parameter block.
            using (CommunicationLogService.BeginScope(BuildOnlineIdentifyReadLogSource(block.Definitions)))
            {
                AppendReadBlockValues(block, station, results, cancellationToken);
            }
        }

        return results;
    }

    /// <summary>
    /// Status monitor reads group definitions by Group and read each group's whole address range,
    /// gaps included. A failure in a block that has gaps falls back to contiguous blocks.
    /// </summary>
    public Task<IReadOnlyCollection<ParameterValue>> ReadStatusMonitorAsync(
        IReadOnlyCollection<ParameterDefinition> definitions,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() => ReadDefinitionsCore(definitions, enableStatusMonitorGapMerge: true, false, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Parameter group reads cover the whole address range when all definitions share one group;
    /// otherwise they fall back to contiguous blocks.
    /// </summary>
    public Task<IReadOnlyCollection<ParameterValue>> ReadParameterGroupAsync(
        IReadOnlyCollection<ParameterDefinition> definitions,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() => ReadDefinitionsCore(definitions, false, enableParameterGroupWholeRangeRead: true, cancellationToken), cancellationToken);
    }

    protected override IReadOnlyCollection<ParameterValue> ReadCore(
        IReadOnlyCollection<ParameterDefinition> definitions,
        CancellationToken cancellationToken)
    {
        return ReadDefinitionsCore(definitions, false, false, cancellationToken);
    }

    /// <summary>
    /// Results do not keep input order. Defaults for unreadable definitions come first, then values
    /// in block order, each keyed by definition key.
    /// </summary>
    private IReadOnlyCollection<ParameterValue> ReadDefinitionsCore(
        IReadOnlyCollection<ParameterDefinition> definitions,
        bool enableStatusMonitorGapMerge,
        bool enableParameterGroupWholeRangeRead,
        CancellationToken cancellationToken)
    {
        byte station = GetStationAddress();
        List<ParameterValue> results = new(definitions.Count);
        List<ParameterDefinition> supportedDefinitions = new(definitions.Count);
        StabilizeModbusReadChannel();
        foreach (ParameterDefinition definition in definitions)
        {
            if (IsReadUnsupported(definition))
            {
                // A non-writable definition at address 0 is answered with its DefaultValue and
                // sends no frame.
                results.Add(new ParameterValue(definition.Key, definition.DefaultValue));
                continue;
            }

            supportedDefinitions.Add(definition);
        }

        supportedDefinitions.Sort((left, right) =>
        {
            int compare = left.Address.CompareTo(right.Address);
            return compare != 0
                ? compare
                : string.Compare(left.Key, right.Key, StringComparison.OrdinalIgnoreCase);
        });

        // Chooses the block strategy. Status monitor mode takes precedence if both flags are set.
        IReadOnlyCollection<ReadBlock> blocks = enableStatusMonitorGapMerge
            ? BuildStatusMonitorReadBlocks(supportedDefinitions, MaxWordCountPerRequest)
            : enableParameterGroupWholeRangeRead
                ? BuildParameterGroupReadBlocks(supportedDefinitions, MaxWordCountPerRequest)
                : BuildReadBlocks(supportedDefinitions, MaxWordCountPerRequest);
        ReadBlocks(
            blocks,
            station,
            results,
            enableConservativeFallbackAfterGapFailure: enableStatusMonitorGapMerge || enableParameterGroupWholeRangeRead,
            cancellationToken);
        return results;
    }

    /// <summary>
    /// Each request is written word by word, in request order. The password write is repeated
    /// before every protected request; no unlocked state is kept.
    /// </summary>
    protected override void WriteCore(IReadOnlyCollection<ParameterWriteRequest> values, CancellationToken cancellationToken)
    {
        byte station = GetStationAddress();
        foreach (ParameterWriteRequest request in values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (IsFactoryProtectedParameter(request.Definition))
            {
                EnsureFactoryUnlocked(station, cancellationToken);
            }

            ushort[] rawWords = ConvertLogicalValueToRawWords(request.Definition, request.Value);
            for (int index = 0; index < rawWords.Length; index++)
            {
                // Consecutive words go to consecutive registers. The checked cast throws
                // OverflowException if a multi-word value would run past 0xFFFF.
                ushort address = checked((ushort)(request.Definition.Address + index));
                byte[] frame = ModbusRtuFrameCodec.CreateWriteSingleRegisterFrame(station, address, rawWords[index]);
                byte[] response = Exchange(
                    frame,
                    8,
                    cancellationToken,
                    WriteResponseReadTimeoutMilliseconds);
                ModbusRtuFrameCodec.ValidateWriteSingleRegisterResponse(response, station, address, rawWords[index]);
            }
        }
    }

    /// <summary>
    /// Tries each block once. After a failure the port is re-stabilized. A gap-compensated block is
    /// then retried as contiguous blocks that skip the uncovered registers. Any retry block that
    /// still fails, or any failed block without that fallback, contributes the DefaultValue of each
    /// of its definitions.
    /// </summary>
    private void ReadBlocks(
        IReadOnlyCollection<ReadBlock> blocks,
        byte station,
        List<ParameterValue> results,
        bool enableConservativeFallbackAfterGapFailure,
        CancellationToken cancellationToken)
    {
        foreach (ReadBlock block in blocks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!TryReadBlock(block, station, results, cancellationToken))
            {
                StabilizeModbusReadChannel();
                if (enableConservativeFallbackAfterGapFailure && block.ContainsGapCompensation)
                {
                    foreach (ReadBlock retryBlock in BuildReadBlocks(block.Definitions, MaxWordCountPerRequest))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (!TryReadBlock(retryBlock, station, results, cancellationToken))
                        {
                            StabilizeModbusReadChannel();
                            AppendDefaultValues(results, retryBlock.Definitions);
                        }
                    }

                    continue;
                }

                AppendDefaultValues(results, block.Definitions);
            }
        }
    }

    /// <summary>
    /// Returns false on any failure except cancellation. Values appended before the failure are
    /// removed, so results never hold part of a block.
    /// </summary>
    private bool TryReadBlock(
        ReadBlock block,
        byte station,
        List<ParameterValue> results,
        CancellationToken cancellationToken)
    {
        int resultCountBeforeBlock = results.Count;
        try
        {
            AppendReadBlockValues(block, station, results, cancellationToken);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it ends the read instead of being turned into default
            // values.
            throw;
        }
        catch
        {
            results.RemoveRange(resultCountBeforeBlock, results.Count - resultCountBeforeBlock);
            return false;
        }
    }

    /// <summary>
    /// These attributes keep the debugger from stepping into or breaking inside this method, where
    /// failed exchanges are expected and handled by TryReadBlock.
    /// </summary>
    [DebuggerHidden]
    [DebuggerNonUserCode]
    private void AppendReadBlockValues(
        ReadBlock block,
        byte station,
        List<ParameterValue> results,
        CancellationToken cancellationToken)
    {
        if (block.RequiresFactoryUnlock)
        {
            EnsureFactoryUnlocked(station, cancellationToken);
        }

        // One request covers the whole block, which can include registers no definition maps.
        byte[] request = ModbusRtuFrameCodec.CreateReadHoldingRegistersFrame(station, block.StartAddress, block.WordCount);
        int responseLength = ModbusRtuFrameCodec.GetReadResponseLength(block.WordCount);
        byte[] response = Exchange(request, responseLength, cancellationToken);
        ushort[] wholeBlockWords = ModbusRtuFrameCodec.ParseReadHoldingRegistersResponse(response, station, block.WordCount);
        foreach (ParameterDefinition definition in block.Definitions)
        {
            // A definition's words are sliced out by their offset from the block start. For a
            // block at 0x2000, a two-word definition at 0x2003 takes wholeBlockWords[3] and [4]. A
            // WordLength of 0 is read as one word.
            int offset = definition.Address - block.StartAddress;
            int wordCount = Math.Max(definition.WordLength, 1);
            ushort[] rawWords = new ushort[wordCount];
            Array.Copy(wholeBlockWords, offset, rawWords, 0, wordCount);
            long logicalValue = ConvertRawWordsToLogicalValue(definition, rawWords);
            results.Add(new ParameterValue(definition.Key, logicalValue));
        }
    }

    private static string BuildOnlineIdentifyReadLogSource(IReadOnlyList<ParameterDefinition> definitions)
    {
        return "读取参数(" + FormatOnlineIdentifyParameterRange(definitions) + ')';
    }

    /// <summary>
    /// Produces the log label: the string for no definitions, a single name, or "first~last" after
    /// ordering by address and then key.
    /// </summary>
    private static string FormatOnlineIdentifyParameterRange(IReadOnlyList<ParameterDefinition> definitions)
    {
        if (definitions.Count == 0)
        {
            return "无";
        }

        ParameterDefinition[] ordered = definitions.OrderBy(definition => definition.Address).ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase).ToArray();
        if (ordered.Length == 1)
        {
            return FormatOnlineIdentifyParameterName(ordered[0]);
        }

        return FormatOnlineIdentifyParameterName(ordered[0]) + '~' + FormatOnlineIdentifyParameterName(ordered[ordered.Length - 1]);
    }

    private static string FormatOnlineIdentifyParameterName(ParameterDefinition definition)
    {
        // Uses only the low address byte in two hex digits, e.g. group "PD" at 0x0D03 gives
        // "PD-03".
        return definition.Group + '-' + (definition.Address & 255).ToString("X2");
    }

    private static void AppendDefaultValues(List<ParameterValue> results, IReadOnlyCollection<ParameterDefinition> definitions)
    {
        foreach (ParameterDefinition definition in definitions)
        {
            results.Add(new ParameterValue(definition.Key, definition.DefaultValue));
        }
    }

    private byte GetStationAddress()
    {
        // The profile value is clamped to 0..255 before the cast, so the checked cast cannot fail;
        // a station of 300 becomes 255.
        return checked((byte)Math.Clamp(Profile.StationAddress, 0, 0xFF));
    }

    private void StabilizeModbusReadChannel()
    {
        StabilizePort(ReadChannelStabilizeDelayMilliseconds, true, true);
    }

    /// <summary>
    /// Writes the password register and validates the echo. Any mismatch or timeout throws, so the
    /// protected access that follows is never attempted.
    /// </summary>
    private void EnsureFactoryUnlocked(byte station, CancellationToken cancellationToken)
    {
        byte[] request = ModbusRtuFrameCodec.CreateWriteSingleRegisterFrame(station, FactoryPasswordAddress, FactoryPasswordValue);
        byte[] response = Exchange(
            request,
            8,
            cancellationToken,
            WriteResponseReadTimeoutMilliseconds);
        ModbusRtuFrameCodec.ValidateWriteSingleRegisterResponse(response, station, FactoryPasswordAddress, FactoryPasswordValue);
    }

    /// <summary>
    /// Protected if the group is PD (any case) or the address high byte is 0x0D, e.g. 0x0D01 even
    /// when the group is different.
    /// </summary>
    private static bool IsFactoryProtectedParameter(ParameterDefinition definition)
    {
        return string.Equals(definition.Group, "PD", StringComparison.OrdinalIgnoreCase)
            || (definition.Address >> 8) == 0x0D;
    }

    /// <summary>
    /// The cap depends only on a block's start address. A block starting at 0x2EF0 gets 125 words
    /// even if it reaches into 0x2Fxx.
    /// </summary>
    private static int ResolveMaxWordCountForAddress(int startAddress)
    {
        if (((ushort)(startAddress >> 8)) != PeGroupAddressHighByte)
        {
            return MaxWordCountPerRequest;
        }

        return PeGroupMaxWordCountPerRequest;
    }

    /// <summary>
    /// Merges address-sorted definitions while each next one starts at or before the current end,
    /// so no uncovered register is ever requested. For example, 0x1000 (1 word), 0x1001 (2 words)
    /// and 0x1005 (1 word) give a 3-word block at 0x1000 and a 1-word block at 0x1005. The size
    /// limit comes from ResolveMaxWordCountForAddress on the block start.
    /// </summary>
    private static IReadOnlyCollection<ReadBlock> BuildReadBlocks(IReadOnlyList<ParameterDefinition> definitions, int maxWordCount)
    {
        List<ReadBlock> blocks = new();
        if (definitions.Count == 0)
        {
            return blocks;
        }

        List<ParameterDefinition> currentGroup = new();
        ushort currentStartAddress = definitions[0].Address;
        int currentEndAddress = definitions[0].Address + Math.Max(definitions[0].WordLength, 1);
        currentGroup.Add(definitions[0]);

        for (int index = 1; index < definitions.Count; index++)
        {
            ParameterDefinition definition = definitions[index];
            int definitionEnd = definition.Address + Math.Max(definition.WordLength, 1);
            int tentativeWordCount = definitionEnd - currentStartAddress;
            // Both conditions must hold; exceeding the cap starts a new block even for adjacent
            // registers. With a start of 0x2F00, the 17th single-word definition begins a second
            // block.
            if (definition.Address <= currentEndAddress && tentativeWordCount <= ResolveMaxWordCountForAddress(currentStartAddress))
            {
                currentGroup.Add(definition);
                // Math.Max keeps the end when a definition lies entirely inside one already
                // merged.
                currentEndAddress = Math.Max(currentEndAddress, definitionEnd);
                continue;
            }

            blocks.Add(new ReadBlock(
                currentStartAddress,
                checked((ushort)(currentEndAddress - currentStartAddress)),
                currentGroup.ToArray(),
                currentGroup.Any(IsFactoryProtectedParameter)));

            currentGroup = new List<ParameterDefinition> { definition };
            currentStartAddress = definition.Address;
            currentEndAddress = definitionEnd;
        }

        blocks.Add(new ReadBlock(
            currentStartAddress,
            checked((ushort)(currentEndAddress - currentStartAddress)),
            currentGroup.ToArray(),
            currentGroup.Any(IsFactoryProtectedParameter)));

        return blocks;
    }

    /// <summary>
    /// Groups are compared case-insensitively, with a null group treated as empty, and handled in
    /// key order. Whole-range reading is applied per group, so no block mixes groups even if their
    /// addresses interleave.
    /// </summary>
    private static IReadOnlyCollection<ReadBlock> BuildStatusMonitorReadBlocks(IReadOnlyList<ParameterDefinition> definitions, int maxWordCount)
    {
        List<ReadBlock> blocks = new();
        if (definitions.Count == 0)
        {
            return blocks;
        }

        foreach (IGrouping<string, ParameterDefinition> group in definitions
            .GroupBy(definition => definition.Group ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
        {
            ParameterDefinition[] orderedDefinitions = group
                .OrderBy(definition => definition.Address)
                .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (orderedDefinitions.Length == 0)
            {
                continue;
            }

            blocks.AddRange(BuildWholeRangeReadBlocks(orderedDefinitions, maxWordCount));
        }

        return blocks;
    }

    private static IReadOnlyCollection<ReadBlock> BuildParameterGroupReadBlocks(IReadOnlyList<ParameterDefinition> definitions, int maxWordCount)
    {
        if (definitions.Count == 0)
        {
            return Array.Empty<ReadBlock>();
        }

        // More than one distinct group falls back to contiguous blocks, so the whole-range read
        // never spans registers between different groups.
        string[] groups = definitions.Select(definition => definition.Group ?? string.Empty).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (groups.Length != 1)
        {
            return BuildReadBlocks(definitions, maxWordCount);
        }

        return BuildWholeRangeReadBlocks(
            definitions
                .OrderBy(definition => definition.Address)
                .ThenBy(definition => definition.Key, StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            maxWordCount);
    }

    private static IReadOnlyCollection<ReadBlock> BuildWholeRangeReadBlocks(IReadOnlyList<ParameterDefinition> definitions, int maxWordCount)
    {
        List<ReadBlock> blocks = new();
        if (definitions.Count == 0)
        {
            return blocks;
        }

        int rangeStartAddress = definitions.Min(definition => definition.Address);
        int rangeEndAddress = definitions.Max(definition => definition.Address + Math.Max(definition.WordLength, 1));
        int chunkStartAddress = rangeStartAddress;
        // The whole min..max range is read in chunks, including registers no definition covers.
        // A chunk ends before any definition it would cut. Each chunk's size limit is checked
        // again from that chunk's own start address.
        while (chunkStartAddress < rangeEndAddress)
        {
            // The chunk is first cut at its size cap or the range end, whichever comes first.
            int chunkEndAddress = Math.Min(chunkStartAddress + ResolveMaxWordCountForAddress(chunkStartAddress), rangeEndAddress);
            int crossingAddress;
            // Repeatedly pulls the chunk end back to the lowest definition that starts inside the
            // chunk but runs past its end. With a 125-word cap and a two-word definition at
            // start+124, the chunk shrinks to 124 words and that definition begins the next chunk.
            // The Address > chunkStartAddress test stops the loop from shrinking a chunk to zero.
            while ((crossingAddress = definitions
                .Where(definition => definition.Address > chunkStartAddress
                    && definition.Address < chunkEndAddress
                    && definition.Address + Math.Max(definition.WordLength, 1) > chunkEndAddress)
                .Select(definition => (int)definition.Address)
                .DefaultIfEmpty(0)
                .Min()) > 0)
            {
                chunkEndAddress = crossingAddress;
            }
            ParameterDefinition[] chunkDefinitions = definitions
                .Where(definition =>
                {
                    int definitionEnd = definition.Address + Math.Max(definition.WordLength, 1);
                    return definition.Address < chunkEndAddress && definitionEnd > chunkStartAddress;
                })
                .ToArray();
            // Chunks that contain no definition are skipped, so large uncovered stretches send no
            // request.
            if (chunkDefinitions.Length > 0)
            {
                blocks.Add(new ReadBlock(
                    checked((ushort)chunkStartAddress),
                    checked((ushort)(chunkEndAddress - chunkStartAddress)),
                    chunkDefinitions,
                    chunkDefinitions.Any(IsFactoryProtectedParameter),
                    HasAddressGap(chunkDefinitions, chunkStartAddress, chunkEndAddress)));
            }

            chunkStartAddress = chunkEndAddress;
        }

        return blocks;
    }

    /// <summary>
    /// Walks the definitions in address order with a cursor at the covered end. It reports a gap if
    /// a definition starts past the cursor or if coverage stops before the block end. Definitions
    /// at start (1 word) and start+2 leave start+1 uncovered, so this returns true.
    /// </summary>
    private static bool HasAddressGap(IReadOnlyList<ParameterDefinition> definitions, int blockStartAddress, int blockEndAddress)
    {
        int cursorAddress = blockStartAddress;
        foreach (ParameterDefinition definition in definitions.OrderBy(item => item.Address).ThenBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
        {
            int definitionEnd = definition.Address + Math.Max(definition.WordLength, 1);
            if (definition.Address > cursorAddress)
            {
                return true;
            }

            if (definitionEnd > cursorAddress)
            {
                cursorAddress = definitionEnd;
            }
        }

        return cursorAddress < blockEndAddress;
    }

    /// <summary>
    /// Packs encoded requests into runs that continue only where the next address equals the
    /// current end exactly, up to maxWordCount words. A block needs unlock if any request starting
    /// inside its range is factory protected.
    /// </summary>
    private static IReadOnlyCollection<WriteBlock> BuildWriteBlocks(IReadOnlyList<ParameterWriteRequest> requests, int maxWordCount)
    {
        List<WriteBlock> blocks = new();
        if (requests.Count == 0)
        {
            return blocks;
        }

        ushort currentStartAddress = 0;
        int currentEndAddress = 0;
        List<ushort> currentWords = new();
        foreach (ParameterWriteRequest request in requests)
        {
            ParameterDefinition definition = request.Definition;
            ushort[] rawWords = ConvertLogicalValueToRawWords(definition, request.Value);
            ushort address = definition.Address;
            int endAddress = address + rawWords.Length;
            if (currentWords.Count == 0)
            {
                currentStartAddress = address;
                currentEndAddress = endAddress;
                currentWords.AddRange(rawWords);
                continue;
            }

            int tentativeWordCount = endAddress - currentStartAddress;
            if (address == currentEndAddress && tentativeWordCount <= maxWordCount)
            {
                currentEndAddress = endAddress;
                currentWords.AddRange(rawWords);
                continue;
            }

            blocks.Add(new WriteBlock(
                currentStartAddress,
                currentWords.ToArray(),
                requests.Any(item => item.Definition.Address >= currentStartAddress && item.Definition.Address < currentEndAddress && IsFactoryProtectedParameter(item.Definition))));
            currentStartAddress = address;
            currentEndAddress = endAddress;
            currentWords = new List<ushort>(rawWords);
        }

        blocks.Add(new WriteBlock(
            currentStartAddress,
            currentWords.ToArray(),
            requests.Any(item => item.Definition.Address >= currentStartAddress && item.Definition.Address < currentEndAddress && IsFactoryProtectedParameter(item.Definition))));
        return blocks;
    }

    /// <summary>
    /// Single words are read as unsigned when IsHex or IsUnsigned is set, and sign-extended
    /// otherwise: 0xFFFF becomes 65535 or -1. Multi-word values are combined by CombineWords. An
    /// empty word list gives 0.
    /// </summary>
    private static long ConvertRawWordsToLogicalValue(ParameterDefinition definition, IReadOnlyList<ushort> words)
    {
        if (words.Count == 0)
        {
            return 0;
        }

        if (words.Count == 1)
        {
            ushort raw = words[0];
            if (definition.IsHex)
            {
                return raw;
            }

            return definition.IsUnsigned ? raw : (short)raw;
        }

        return CombineWords(words);
    }

    /// <summary>
    /// Single-word values keep only their low 16 bits, so -1 becomes 0xFFFF and unsigned 70000
    /// becomes 4464. Qualifying PE words are range-checked and packed instead. Multi-word values
    /// are split by SplitWords.
    /// </summary>
    private static ushort[] ConvertLogicalValueToRawWords(ParameterDefinition definition, long logicalValue)
    {
        int wordCount = Math.Max(definition.WordLength, 1);
        if (wordCount == 1)
        {
            if (RequiresPeGroupWriteEncoding(definition))
            {
                return new[] { EncodePeGroupLogicalValue(logicalValue) };
            }

            if (definition.IsHex || definition.IsUnsigned)
            {
                return new[] { unchecked((ushort)logicalValue) };
            }

            return new[] { unchecked((ushort)(short)logicalValue) };
        }

        return SplitWords(logicalValue, wordCount);
    }

    private static ushort EncodePeGroupLogicalValue(long logicalValue)
    {
        if (logicalValue < 0 || logicalValue > PeGroupMaximumLogicalWriteValue)
        {
            throw new ArgumentOutOfRangeException(
                nameof(logicalValue),
                logicalValue,
                $"PE 组写入值必须在 0 至 {PeGroupMaximumLogicalWriteValue} 之间。");
        }

        // The quotient by 100 goes in the high byte and the remainder in the low byte: 1234
        // becomes (12 << 8) | 34 = 0x0C22.
        long integerPart = logicalValue / 100;
        long decimalPart = logicalValue % 100;
        return checked((ushort)((integerPart << 8) | decimalPart));
    }

    /// <summary>
    /// Only single-word PE-group parameters whose key starts with "PE-", contains no dot, and whose
    /// address is within 0x2F00..0x2F1F use the packed encoding; others are written as plain words.
    /// </summary>
    private static bool RequiresPeGroupWriteEncoding(ParameterDefinition definition)
    {
        return definition.WordLength == 1
            && string.Equals(definition.Group, "PE", StringComparison.OrdinalIgnoreCase)
            && definition.Key.StartsWith("PE-", StringComparison.OrdinalIgnoreCase)
            && !definition.Key.Contains('.', StringComparison.Ordinal)
            && definition.Address >= PeGroupStartAddress
            && definition.Address <= PeGroupEndAddress;
    }

    private static bool IsReadUnsupported(ParameterDefinition definition)
    {
        // Only non-writable definitions at address 0 are skipped; a ReadWrite definition at
        // address 0 is still read from the device.
        return definition.Access != ParameterAccess.ReadWrite && definition.Address == 0;
    }

    private static ushort GetRequiredDeviceInfoValue(
        IReadOnlyDictionary<string, Inverter.Core.Parameters.ParameterValue> values,
        string key)
    {
        if (!values.TryGetValue(key, out Inverter.Core.Parameters.ParameterValue? value))
        {
            throw new InvalidOperationException("机型识别失败：缺少必要参数 " + key + "。");
        }

        if (!value.IsSuccess)
        {
            throw new InvalidOperationException("机型识别失败：" + value.ErrorMessage);
        }

        return checked((ushort)value.Value);
    }

    /// <summary>
    /// One Read Holding Registers request. ContainsGapCompensation is set only by the whole-range
    /// builder, when the span includes registers no definition covers.
    /// </summary>
    private sealed record ReadBlock(
        ushort StartAddress,
        ushort WordCount,
        IReadOnlyList<ParameterDefinition> Definitions,
        bool RequiresFactoryUnlock,
        bool ContainsGapCompensation = false);

    /// <summary>
    /// A run of consecutive register words to write, flagged when a protected parameter lies inside
    /// it.
    /// </summary>
    private sealed record WriteBlock(
        ushort StartAddress,
        ushort[] Words,
        bool RequiresFactoryUnlock);
}
