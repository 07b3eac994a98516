using System;
using System.Collections.Generic;
using Object = UnityEngine.Object;
using ALRALOR.Shared.Sky.V5.Generation;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Лениво загружает и освобождает небеса на скорости для WebGL (H2a.5):
    /// фоновый кубик (H2a-рантайм), точки объектов (H2b) и таблица скоростных
    /// слоёв (H2c). В редакторе и standalone каталог
    /// пуст: заявки и лизы молча ничего не делают, а прежний путь небес по
    /// сектору в рендер-дирижёре не трогается. На WebGL слот держит один
    /// завершённый набор: треть — фоновый кубик, объекты и скоростные данные
    /// приземляются вместе с ним (H2c). Загрузка идёт за одной общей
    /// операцией (GitHub Pages не рвёт соединения), сроки ведём сами: обычный
    /// кадровый отсчёт заморозок не накапливает, и не пойманный вовремя
    /// провал привязывается к загрузке, а не ко входу в сектор. Вытеснение
    /// трогает только сектора без заявки и без активной лизы и пропускает
    /// кубик, идущий в кадре (рекламный щит, керамбит, VFX).
    /// </summary>
    public sealed class SectorSkyDelivery
    {
        /// <summary>
        /// Entries are found by sector id; a sector with no file name here is never loaded, leased
        /// or prefetched by this class.
        /// </summary>
        private readonly SectorSkyDeliveryTable table;
        private readonly ISkyBundleLoader loader;
        private readonly SkyStreamingConfig config;
        private readonly ISectorObjectsReader objectsReader;
        /// <summary>
        /// One slot per sector id; a slot leaves this map only through Sweep, so a stale reference
        /// is detected by comparing it with the current map value.
        /// </summary>
        private readonly Dictionary<int, Slot> slots = new Dictionary<int, Slot>();
        /// <summary>
        /// Zero means no current sector; ReleaseAll resets to it so no slot is protected by the
        /// current-sector rule.
        /// </summary>
        private int currentSectorId;
        /// <summary>
        /// Set whenever a request, lease or current sector changes; the sweep itself runs once, at
        /// the end of the next Tick.
        /// </summary>
        private bool sweepPending;

        // H3b: фоновый набор доставки — пакетом, осторожно. Не больше
        // maxConcurrent операций (общий счётчик с единичным слотом: на время
        // активного набора не больше одного файла неба), соблюдением сроков
        // ведает PrefetchScheduler. Общий ключ вытеснения: файл, который
        // прямо сейчас тащит слот входа (он грузится в общей операции),
        // набор обходит (TryAdmit) и не перезагружает.
        private ISkyLoadOperation prefetchOperation;
        /// <summary>
        /// Only meaningful while prefetchOperation is non-null; after a finish or abort it keeps
        /// the last item's values.
        /// </summary>
        private PrefetchItem prefetchActive;
        /// <summary>
        /// Counted from zero for each prefetch file, using the same attemptTimeoutSec limit as an
        /// entry attempt.
        /// </summary>
        private float prefetchElapsedSec;
        private readonly List<PrefetchItem> prefetchQueue = new List<PrefetchItem>();
        // Файлы кампании, дошедшие до своего исхода: набор не
        // перезагружает их на каждом заходе.
        private readonly HashSet<string> prefetchSettled = new HashSet<string>(StringComparer.Ordinal);

        public SectorSkyDelivery(SectorSkyDeliveryTable table, ISkyBundleLoader loader, SkyStreamingConfig config,
            ISectorObjectsReader objectsReader = null)
        {
            this.table = table ?? throw new ArgumentNullException("table");
            this.loader = loader ?? throw new ArgumentNullException("loader");
            this.config = config ?? throw new ArgumentNullException("config");
            // May be null; then loads skip reading object points and a set carries null objects.
            this.objectsReader = objectsReader;
        }

        /// <summary>
        /// Файл сектора доставляет и точки объектов (H2b): новый файл неба — это
        /// попугаи и грузовики на ходу, на WebGL. Редактор и standalone грузят
        /// без читателя, и точки не нужны.
        /// </summary>
        public bool RequiresObjects
        {
            get { return objectsReader != null; }
        }

        /// <summary>
        /// Полностью готовый набор сектора, если он в слоте: фоновый кубик
        /// неизменен, доставлены точки объектов, а на файле неба («на
        /// скорости») пришли ещё и кодированные данные этого сектора. Секторы,
        /// не сбившиеся с прежнего пути (сцена, выпуск на диске), наборы не
        /// несут.
        /// </summary>
        public bool TryGetReadySet(int sectorId, out SectorSkySet set)
        {
            set = null;
            Slot slot;
            // A slot that is Ready but has no set is treated as not ready, so callers never
            // receive a partial set.
            if (!slots.TryGetValue(sectorId, out slot) || slot.State != SkyLoadState.Ready || slot.Set == null)
            {
                return false;
            }
            set = slot.Set;
            return true;
        }

        public event Action<int> SkyReady;
        public event Action<int> LoadStarted;
        public event Action<int, string> LoadFailed;

        public float EntryWaitTimeoutSec { get { return config.entryWaitTimeoutSec; } }

        public float EarlyLoadScanWindowSec { get { return config.earlyLoadScanWindowSec; } }

        /// <summary>
        /// Вытеснение не трогает кубик, идущий в кадре: пробу задаёт
        /// рендер-дирижёр рядом со своим вытеснением (рекламный щит, керамбит,
        /// VFX). Пока проба даёт «в кадре», вытеснение откладывается до
        /// следующей перемены каталога, личное небо сектора не считается
        /// осиротевшим. Без пробы (редактор, standalone, эталонные проверки)
        /// единственным условием исхода остаётся «не для этого сектора».
        /// </summary>
        public Func<Material, bool> InUseProbe { get; set; }

        public bool IsDelivered(int sectorId)
        {
            // True only means the table lists the sector; it says nothing about load state.
            return table.Contains(sectorId);
        }

        public SkyLoadState GetState(int sectorId)
        {
            Slot slot;
            // A sector with no slot reports NotLoaded, including one that was swept after loading.
            return slots.TryGetValue(sectorId, out slot) ? slot.State : SkyLoadState.NotLoaded;
        }

        public string GetLastError(int sectorId)
        {
            Slot slot;
            // Empty string, not null, when there is no slot or no error yet.
            return slots.TryGetValue(sectorId, out slot) ? slot.LastError : string.Empty;
        }

        public bool TryGetReadyMaterial(int sectorId, out Material material)
        {
            Slot slot;
            // Uses the material alone, so it can answer true for a Ready slot even where
            // TryGetReadySet would also need the set.
            if (slots.TryGetValue(sectorId, out slot) && slot.State == SkyLoadState.Ready && slot.Material != null)
            {
                material = slot.Material;
                return true;
            }
            material = null;
            return false;
        }

        /// <summary>
        /// Заявляет сектор «идем»: слот начинает грузиться и держится, пока
        /// заявка не снята. Для файла сектора без доставки ничего не делает.
        /// </summary>
        public bool RequestLoad(int sectorId)
        {
            string fileName;
            // Sectors outside the table return false and create no slot.
            if (!table.TryGetFileName(sectorId, out fileName))
            {
                return false;
            }
            Slot slot = GetOrCreate(sectorId, fileName);
            // The flag is a bool, not a count: two requests need only one ReleaseRequest.
            slot.Requested = true;
            // Starts only from NotLoaded or exhausted Failed; a slot already loading or waiting to
            // retry is left alone.
            EnsureStarted(slot);
            return true;
        }

        public void ReleaseRequest(int sectorId)
        {
            Slot slot;
            if (!slots.TryGetValue(sectorId, out slot))
            {
                return;
            }
            // The slot is not freed here; the next Tick sweep decides, and it still stays while
            // leased or current.
            slot.Requested = false;
            sweepPending = true;
        }

        /// <summary>
        /// Лиза на всё время завладения сектором: забег от спавна до выхода из
        /// зоны, проба шоссе — с днём корпуса. Пока лизы нет, кубик сектора не
        /// вытесняется. Лиза без доставки не несёт слота.
        /// </summary>
        public IDisposable AcquireLease(int sectorId)
        {
            string fileName;
            if (!table.TryGetFileName(sectorId, out fileName))
            {
                // Returns null for undelivered sectors, so callers must null-check before Dispose.
                return null;
            }
            Slot slot = GetOrCreate(sectorId, fileName);
            // Leases are counted, unlike requests: each AcquireLease needs its own Dispose.
            slot.LeaseCount += 1;
            EnsureStarted(slot);
            return new Lease(() =>
            {
                Slot current;
                // If the slot was swept and a new one created for the same sector, an old lease
                // must not decrement the new slot's count.
                if (!slots.TryGetValue(sectorId, out current) || !ReferenceEquals(current, slot))
                {
                    return;
                }
                // Lease disposes itself only once, so this count cannot be driven below the number
                // of live leases.
                slot.LeaseCount -= 1;
                sweepPending = true;
            });
        }

        public void SetCurrentSector(int sectorId)
        {
            // Re-setting the same sector keeps a running prefetch; only a change cancels it.
            if (currentSectorId != sectorId)
            {
                // Общий счётчик параллелизма: активный набор уступает вход в
                // сектора, а не соревнуется с ним.
                CancelPrefetch();
            }
            currentSectorId = sectorId;
            sweepPending = true;
            string fileName;
            if (table.TryGetFileName(sectorId, out fileName))
            {
                // The current sector is protected from sweep even without a request or lease.
                EnsureStarted(GetOrCreate(sectorId, fileName));
            }
        }

        public void ReleaseAll()
        {
            CancelPrefetch();
            foreach (Slot slot in slots.Values)
            {
                // All protections are cleared first so the sweep below frees every slot, including
                // the one on screen.
                slot.Requested = false;
                slot.LeaseCount = 0;
            }
            currentSectorId = 0;
            // Cleared before Sweep because with keepOnScreen false Sweep never sets it again.
            sweepPending = false;
            Sweep(keepOnScreen: false);
            // Runs after the per-slot releases so each file's material is handed back before the
            // loader drops everything.
            loader.ReleaseAll();
        }

        /// <summary>
        /// Выход в главное меню и круг прохождения: пока полноэкранное меню,
        /// шоссе и тёмный круг закрывают кадр, небо не шевелится. Загрузки
        /// идут, заявки меню уже сняты, вытеснение откладывается на след.
        /// кадр, когда кадр снова открыт.
        /// </summary>
        public void ResetForSession()
        {
            CancelPrefetch();
            foreach (Slot slot in slots.Values)
            {
                // Leases and the current sector survive; only requests are dropped, and on-screen
                // skies are kept.
                slot.Requested = false;
            }
            sweepPending = false;
            Sweep(keepOnScreen: true);
        }

        /// <summary>
        /// Шаг покадровой доставки. Ошибка попытки доводится в load-failed
        /// строго через срок перед следующей попыткой (в WebGL без исключений
        /// синхронный провал нельзя глотать), затем сбой снимается. Таймаут
        /// попытки считается по реальным кадровым дельтам: кадры под
        /// заморозками на гашение спавн-скачка его не накручивают.
        /// </summary>
        public void Tick(float deltaSec)
        {
            // Iterates a copy because StartAttempt and event handlers may add or remove slots
            // during the loop.
            List<Slot> snapshot = new List<Slot>(slots.Values);
            for (int i = 0; i < snapshot.Count; i++)
            {
                Slot slot = snapshot[i];
                Slot current;
                // Skips a slot removed or replaced by a handler earlier in this same Tick.
                if (!slots.TryGetValue(slot.SectorId, out current) || !ReferenceEquals(current, slot))
                {
                    continue;
                }
                if (slot.State == SkyLoadState.Loading)
                {
                    AdvanceLoading(slot, deltaSec);
                }
                else if (slot.State == SkyLoadState.Failed && !slot.RetryExhausted)
                {
                    // An exhausted slot never counts down; only a new request, lease or
                    // current-sector call restarts it via EnsureStarted.
                    slot.RetryRemainingSec -= deltaSec;
                    if (slot.RetryRemainingSec <= 0f)
                    {
                        StartAttempt(slot);
                    }
                }
            }
            // Runs after entry slots so a slot that just started loading blocks a new prefetch in
            // the same frame.
            AdvancePrefetch(deltaSec);
            if (sweepPending)
            {
                // Cleared before Sweep so a slot kept for being on screen can set it again for the
                // next Tick.
                sweepPending = false;
                Sweep(keepOnScreen: true);
            }
        }

        /// <summary>
        /// Фоновый набор доставки кампании (H3b): доставляемые если файлы
        /// отдаются в пакетах, по одному, с бюджетом соединений. Не больше
        /// maxConcurrent операций на всё время кампании (общий счётчик со
        /// слотом входа: на время шоссейного окна и одометра сектора никакая
        /// ещё незагруженная машина не разворачивается) и не больше одной
        /// операции одновременно среди своих файлов. Сроки те же, что у входа:
        /// попорт залетает через таймаут в провал и уходит с бюджетом, а файл,
        /// упавший насмерть, остаётся отложенным сектору до входа (там решает
        /// ЕГО бюджет попыток). Файл, который тащит слот входа прямо сейчас
        /// (он грузится в общей операции), набор обходит (TryAdmit) и не
        /// перезагружает: сеть не растрачивается, финиш слота и финиш набора
        /// не наступают.
        /// </summary>
        public event Action<int> PrefetchStarted;
        /// <summary>
        /// Файл набора законтачен (кубик принят, точки приняты или файл
        /// окончательно не рабочий): keepOnScreen это сознательный исход на
        /// скорости, выпуск без небес этого сектора, файл непригоден, слой
        /// небес их не закроет. Успех наступает, если загрузчик реально
        /// ответил (пусть null) и число доставок не упало, отказ если ответ
        /// пришёл, а доставок стало меньше, таймаут, провал чтения точек или
        /// чужая операция. Ложный успех погасил бы попытку входа, отказ
        /// оставляет слот входа ждать и подключается к той же операции.
        /// </summary>
        public event Action<int, bool> PrefetchFinished;

        /// <summary>
        /// Набор ещё не закончен: есть активный файл или очередь. По нему
        /// кампания ждёт конца набора сразу после входа в уровень.
        /// </summary>
        public bool IsPrefetching
        {
            get { return prefetchOperation != null || prefetchQueue.Count > 0; }
        }

        /// <summary>
        /// Ставит в набор файлы сыгранных и доставляемых секторов: не
        /// доставляемые, знакомы, обходятся без запросов и душат недавний
        /// отказ окна. Возвращает число попавших в набор файлов.
        /// </summary>
        public int RequestPrefetch(IEnumerable<int> sectorIds)
        {
            int queued = 0;
            foreach (int sectorId in sectorIds)
            {
                // The current sector and any sector with a slot are loaded by the entry path
                // instead.
                if (sectorId == currentSectorId || slots.ContainsKey(sectorId))
                {
                    continue;
                }
                string fileName;
                if (!table.TryGetFileName(sectorId, out fileName))
                {
                    continue;
                }
                // A file already settled is never queued again, whatever its outcome was; this set
                // is never cleared.
                if (prefetchSettled.Contains(fileName) || IsPrefetchPending(fileName))
                {
                    continue;
                }
                prefetchQueue.Add(new PrefetchItem { SectorId = sectorId, FileName = fileName });
                queued++;
            }
            return queued;
        }

        private bool IsPrefetchPending(string fileName)
        {
            // A null operation means prefetchActive is stale, so its name is ignored.
            if (prefetchOperation != null && prefetchActive.FileName == fileName)
            {
                return true;
            }
            foreach (PrefetchItem item in prefetchQueue)
            {
                if (item.FileName == fileName)
                {
                    return true;
                }
            }
            return false;
        }

        private void CancelPrefetch()
        {
            prefetchQueue.Clear();
            AbortActivePrefetch();
        }

        private void AbortActivePrefetch()
        {
            if (prefetchOperation == null)
            {
                return;
            }
            // Aborts without FinishPrefetch: the file is not settled and no PrefetchFinished is
            // raised.
            prefetchOperation.Abort();
            prefetchOperation = null;
        }

        private void AdvancePrefetch(float deltaSec)
        {
            if (prefetchOperation != null)
            {
                prefetchOperation.Update();
                if (prefetchOperation.Status == SkyLoadStatus.Pending)
                {
                    prefetchElapsedSec += deltaSec;
                    // Example: with attemptTimeoutSec 10 and 0.5 s frames, the file times out on
                    // the 20th running frame.
                    if (prefetchElapsedSec < config.attemptTimeoutSec)
                    {
                        return;
                    }
                    // Залетевшая операция набора слотов не держит: она
                    // отменяется и файл закрывается без успеха. Скороспелое
                    // исполнение вернётся сюда Succeeded, но файл уже закрыт.
                    prefetchOperation.Abort();
                    FinishPrefetch(false);
                }
                else
                {
                    FinishPrefetch(prefetchOperation.Status == SkyLoadStatus.Succeeded);
                }
            }
            // At most one prefetch file runs at a time.
            if (prefetchOperation != null || prefetchQueue.Count == 0)
            {
                return;
            }
            // Any entry slot loading blocks starting a new prefetch; a running one is not paused
            // by this check.
            foreach (Slot slot in slots.Values)
            {
                if (slot.State == SkyLoadState.Loading)
                {
                    return;
                }
            }
            prefetchActive = prefetchQueue[0];
            prefetchQueue.RemoveAt(0);
            prefetchElapsedSec = 0f;
            // The queue is first-in first-out in RequestPrefetch order.
            prefetchOperation = loader.Prefetch(prefetchActive.FileName);
            Action<int> started = PrefetchStarted;
            if (started != null)
            {
                started(prefetchActive.SectorId);
            }
        }

        private void FinishPrefetch(bool success)
        {
            prefetchOperation = null;
            // Settled on failure as well as success, so a failed file is left to the entry path.
            prefetchSettled.Add(prefetchActive.FileName);
            Action<int, bool> finished = PrefetchFinished;
            if (finished != null)
            {
                finished(prefetchActive.SectorId, success);
            }
        }

        private Slot GetOrCreate(int sectorId, string fileName)
        {
            Slot slot;
            if (!slots.TryGetValue(sectorId, out slot))
            {
                slot = new Slot { SectorId = sectorId, FileName = fileName };
                slots[sectorId] = slot;
            }
            return slot;
        }

        private void EnsureStarted(Slot slot)
        {
            if (slot.State == SkyLoadState.NotLoaded || (slot.State == SkyLoadState.Failed && slot.RetryExhausted))
            {
                // A fresh start after exhaustion resets the failure count, giving a full new set
                // of attempts.
                slot.Failures = 0;
                StartAttempt(slot);
            }
        }

        private void StartAttempt(Slot slot)
        {
            DropOperation(slot);
            // Entry loading takes over the same file: its queued prefetch is dropped and an active
            // one aborted, so the file is not fetched twice at once.
            prefetchQueue.RemoveAll(item => item.FileName == slot.FileName);
            if (prefetchOperation != null && prefetchActive.FileName == slot.FileName)
            {
                AbortActivePrefetch();
            }
            // These fields are reset on every attempt, while Failures stays until success or a
            // fresh start.
            slot.State = SkyLoadState.Loading;
            slot.AttemptElapsedSec = 0f;
            slot.RetryExhausted = false;
            slot.Operation = loader.Load(slot.FileName);
            LoadStarted?.Invoke(slot.SectorId);
        }

        private void AdvanceLoading(Slot slot, float deltaSec)
        {
            ISkyLoadOperation operation = slot.Operation;
            if (operation == null)
            {
                OnAttemptFailed(slot, "no operation");
                return;
            }
            operation.Update();
            switch (operation.Status)
            {
                case SkyLoadStatus.Succeeded:
                {
                    // The material is taken before checks so a later failure can hand it back
                    // through loader.Release.
                    Material material = operation.TakeMaterial();
                    slot.Operation = null;
                    if (material == null)
                    {
                        OnAttemptFailed(slot, "sky material is empty");
                        return;
                    }
                    // Фоновый кубик без точек объектов неполон: объекты шоссе
                    // неба на WebGL этого файла больше не несут. Нет прочитанных
                    // точек у кубика, уже отданного загрузчику, — отдаём его
                    // обратно и читаем попытку как провал: файл, который точек
                    // не даёт честно, на WebGL недоступен (сессия или слот
                    // ретраят позже). Без внешнего читателя (редактор,
                    // standalone) точки не читаются.
                    SectorObjects objects = null;
                    if (objectsReader != null)
                    {
                        string objectsText = operation.TakeObjectsText();
                        string readerError = "sector objects data is missing in the sky file";
                        // Objects for another sector id count as a failure, like missing or
                        // unreadable text.
                        if (objectsText == null || !objectsReader.TryRead(slot.SectorId, objectsText, out objects, out readerError) || objects == null ||
                            objects.SectorId != slot.SectorId)
                        {
                            // Released before failing so a rejected material does not stay held by
                            // the loader.
                            loader.Release(slot.FileName, material);
                            OnAttemptFailed(slot, objectsText == null ? readerError : "sector objects data: " + readerError);
                            return;
                        }
                    }
                    // Таблица доставляемых файлов: файл без слоя «на скорости»
                    // (выпуск без кодированных данных) остаётся в прежнем
                    // состоянии. На WebGL-выпуске со слоем каждый файл таблицы
                    // обязан нести слой данных: без данных или листов файл
                    // непригоден, и попытка считается провалом.
                    SectorBraraRoData speedData = null;
                    if (table.IncludesBraraRo)
                    {
                        BraraRoBundleContent speed = operation.TakeBraraRoContent();
                        string speedError = "brararo data is missing in the sky file";
                        // With the brararo flag off no speed data is read and the set carries
                        // null speed data.
                        if (speed == null || !SectorBraraRoReader.TryRead(slot.SectorId, speed.DataText, speed.Textures, out speedData, out speedError) || speedData == null)
                        {
                            loader.Release(slot.FileName, material);
                            OnAttemptFailed(slot, speed == null ? speedError : "brararo data: " + speedError);
                            return;
                        }
                    }
                    // Slot state is set fully before SkyReady, so handlers see a complete Ready
                    // slot.
                    slot.Material = material;
                    slot.Objects = objects;
                    slot.Set = new SectorSkySet(slot.SectorId, material, objects, speedData);
                    slot.State = SkyLoadState.Ready;
                    slot.Failures = 0;
                    slot.LastError = string.Empty;
                    SkyReady?.Invoke(slot.SectorId);
                    return;
                }
                case SkyLoadStatus.Failed:
                {
                    string error = operation.Error;
                    slot.Operation = null;
                    OnAttemptFailed(slot, error);
                    return;
                }
                default:
                {
                    slot.AttemptElapsedSec += deltaSec;
                    // The timeout uses summed frame deltas, so time only counts on frames where
                    // Tick runs.
                    if (slot.AttemptElapsedSec >= config.attemptTimeoutSec)
                    {
                        DropOperation(slot);
                        OnAttemptFailed(slot, "timeout");
                    }
                    return;
                }
            }
        }

        private void OnAttemptFailed(Slot slot, string error)
        {
            slot.Failures += 1;
            slot.State = SkyLoadState.Failed;
            // An empty or null error becomes "load failed", so LastError is never empty after a
            // failure.
            slot.LastError = string.IsNullOrEmpty(error) ? "load failed" : error;
            // maxAttempts of 0 or less means unlimited retries. Example: maxAttempts 3, failures 1
            // and 2 schedule a retry, failure 3 exhausts.
            slot.RetryExhausted = config.maxAttempts > 0 && slot.Failures >= config.maxAttempts;
            // The delay depends on the failure count through config.RetryDelay.
            slot.RetryRemainingSec = slot.RetryExhausted ? 0f : config.RetryDelay(slot.Failures);
            LoadFailed?.Invoke(slot.SectorId, slot.LastError);
        }

        private void DropOperation(Slot slot)
        {
            if (slot.Operation == null)
            {
                return;
            }
            slot.Operation.Abort();
            slot.Operation = null;
        }

        private void Sweep(bool keepOnScreen)
        {
            List<Slot> victims = new List<Slot>();
            foreach (Slot slot in slots.Values)
            {
                // Protected: the current sector, requested slots and leased slots.
                if (slot.SectorId == currentSectorId || slot.Requested || slot.LeaseCount > 0)
                {
                    continue;
                }
                // A kept on-screen slot re-arms sweepPending, so the sweep is retried next Tick.
                if (keepOnScreen && slot.Material != null && InUseProbe != null && InUseProbe(slot.Material))
                {
                    sweepPending = true;
                    continue;
                }
                victims.Add(slot);
            }
            foreach (Slot slot in victims)
            {
                DropOperation(slot);
                // A Ready slot is released even if its material was cleared; a slot that never got
                // a material is not released.
                if (slot.Material != null || slot.State == SkyLoadState.Ready)
                {
                    loader.Release(slot.FileName, slot.Material);
                }
                slot.Material = null;
                slot.Objects = null;
                slot.Set = null;
                // Removed from the map last, which lets stale leases and Tick snapshots spot the
                // removal.
                slots.Remove(slot.SectorId);
            }
        }

        private sealed class Slot
        {
            public int SectorId;
            public SkyLoadState State;
            public ISkyLoadOperation Operation;
            public Material Material;
            public SectorObjects Objects;
            public SectorSkySet Set;
            public float AttemptElapsedSec;
            public float RetryRemainingSec;
            public bool RetryExhausted;
            public int Failures;
            public bool Requested;
            public int LeaseCount;
            public string FileName = string.Empty;
            public string LastError = string.Empty;
        }

        private sealed class Lease : IDisposable
        {
            private Action release;

            public Lease(Action release)
            {
                this.release = release;
            }

            public void Dispose()
            {
                Action action = release;
                // Cleared before calling so a repeated Dispose, even from inside the release, does
                // nothing.
                release = null;
                if (action != null)
                {
                    action();
                }
            }
        }

        /// <summary>
        /// A struct: copies hold the same sector id and file name; the file name is what identifies
        /// duplicates.
        /// </summary>
        private struct PrefetchItem
        {
            public int SectorId;
            public string FileName;
        }
    }
}
