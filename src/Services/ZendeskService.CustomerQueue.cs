/*
 * Moves customers through the Zendesk sync queue, using link records as shared state: Status,
 * Attempts, NextAttemptOnUtc, JobId and LastSource. Event handlers and QueueCustomersAsync create
 * links or reset them to Pending. SyncDueCustomersAsync later reads due links, skips customers
 * that no longer qualify, sends some customers one by one and submits the rest as Zendesk bulk
 * jobs. Single sends run before any bulk chunk, and a StopRun outcome or a connection problem ends
 * the run early by returning an error. While a link carries a JobId, requeueing only records the
 * new source.
 */
using MelveVo.Plugin.Misc.Zendesk.Api;
using MelveVo.Plugin.Misc.Zendesk.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Stores;
using System.Collections.Concurrent;

namespace MelveVo.Plugin.Misc.Zendesk.Services
{
    /// <summary>
    /// Синхронизация данных покупателей nopCommerce с Zendesk
    /// </summary>
    public partial class ZendeskService : IZendeskService
    {
        /// <summary>
        /// Обрабатывает покупателей, ожидающих синхронизации: по одному или пакетными заданиями
        /// </summary>
        /// <param name="group">Группа настроек</param>
        /// <param name="storeIds">Идентификаторы магазинов</param>
        /// <param name="runResult">Итоги выполнения</param>
        /// <returns>Прерывающая ошибка, если запуск необходимо остановить</returns>
        protected virtual async Task<string> SyncDueCustomersAsync(AccountGroup group, int[] storeIds, ZendeskRunResult runResult)
        {
            // At most 1000 due links are read per call; any others wait for a later run.
            var due = await _customerLinkService.GetDueAsync(storeIds, DateTime.UtcNow, 1000);

            if (!due.Any())
                return null;

            var connection = group.Connection;
            // Customers and stores are loaded once into dictionaries keyed by id, so the loops
            // below need no lookup per link; a link whose customer is not found gets null.
            var customers = (await _customerService.GetCustomersByIdsAsync(due.Select(link => link.CustomerId).Distinct().ToArray())).ToDictionary(customer => customer.Id);
            var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id);
            // A link whose store is not in the list falls back to the first store returned.
            var defaultStore = stores.Values.FirstOrDefault();
            var single = new List<ZendeskCustomerLink>();
            var bulk = new List<(ZendeskCustomerLink Link, ZendeskUser User)>();

            foreach (var link in due)
            {
                var settings = group.GetSettings(link.StoreId);
                var customer = customers.GetValueOrDefault(link.CustomerId);
                var store = stores.GetValueOrDefault(link.StoreId) ?? defaultStore;
                var skipReason = await GetCustomerSkipReasonAsync(customer, settings);
                OrderStatistics statistics = null;

                // Order statistics are fetched only for customers without a skip reason and only
                // when a setting needs them; they are reused when building the bulk payload.
                if (string.IsNullOrEmpty(skipReason) && (settings.SendOrderStatistics || settings.SyncOnlyCustomersWithOrders))
                {
                    statistics = await GetOrderStatisticsAsync(customer.Id);

                    // With SyncOnlyCustomersWithOrders, a customer with zero orders is skipped
                    // even if otherwise valid.
                    if (settings.SyncOnlyCustomersWithOrders && statistics.Count == 0)
                        skipReason = "Нет заказов";
                }

                // Skipped links are counted as processed and marked Skipped here, so they reach
                // neither send path.
                if (!string.IsNullOrEmpty(skipReason))
                {
                    runResult.Processed++;
                    runResult.Skipped++;
                    await SkipCustomerAsync(link, skipReason);

                    continue;
                }

                //Смена адреса электронной почты у существующего пользователя Zendesk выполняется только отдельным запросом
                var requiresEmailChange = link.ZendeskUserId > 0
                    && !string.IsNullOrEmpty(link.Email)
                    && !string.Equals(link.Email, customer.Email.Trim(), StringComparison.InvariantCultureIgnoreCase);

                // The total due count decides the path: if fewer links are due than
                // ZendeskDefaults.MinBulkSize, every qualifying link goes single; otherwise only
                // links needing an email change do.
                if (due.Count < ZendeskDefaults.MinBulkSize || requiresEmailChange)
                {
                    single.Add(link);

                    continue;
                }

                // The bulk payload is built now, while customer, settings and statistics are at
                // hand; each pair keeps its link next to its user so the job index can be set by
                // position later.
                bulk.Add((link, await BuildUserAsync(customer, settings, link, store, statistics)));
            }

            // Single sends run one at a time; an exception becomes a failed outcome through
            // FailCustomerAsync, so one customer cannot abort the loop.
            foreach (var link in single)
            {
                runResult.Processed++;

                var settings = group.GetSettings(link.StoreId);

                SendOutcome outcome;
                try
                {
                    outcome = await SyncCustomerSingleAsync(link, customers.GetValueOrDefault(link.CustomerId), settings, connection,
                        stores.GetValueOrDefault(link.StoreId) ?? defaultStore);
                }
                catch (Exception exception)
                {
                    outcome = await FailCustomerAsync(link, settings, exception.Message, details: exception.ToString());
                }

                CountOutcome(runResult, outcome);

                if (outcome.Succeeded)
                    runResult.UsersSynced++;

                // A StopRun outcome returns its error at once, leaving the remaining single links
                // and all bulk chunks for a later run.
                if (outcome.StopRun)
                    return outcome.Error;
            }

            // Bulk entries are sent in chunks of ZendeskDefaults.BulkJobSize; for example, with a
            // size of 100, 250 entries give jobs of 100, 100 and 50.
            foreach (var chunk in bulk.Chunk(ZendeskDefaults.BulkJobSize))
            {
                var response = await _zendeskHttpClient.CreateOrUpdateManyUsersAsync(connection, chunk.Select(item => item.User).ToList());
                var jobId = response.Data?.JobStatus?.Id;

                // A chunk counts as submitted only when the call succeeded and a job id came back.
                if (response.IsSuccess && !string.IsNullOrEmpty(jobId))
                {
                    var updatedLinks = new List<ZendeskCustomerLink>();
                    // Every link of the chunk gets its next attempt set one
                    // ZendeskDefaults.JobLifetime ahead of now.
                    var nextAttemptOnUtc = DateTime.UtcNow.Add(ZendeskDefaults.JobLifetime);

                    for (var index = 0; index < chunk.Length; index++)
                    {
                        var (link, user) = chunk[index];

                        // The index within the chunk is what FindJobResult matches against the
                        // job's per-item results.
                        link.JobId = jobId;
                        link.JobIndex = index;
                        link.ExternalId = user.ExternalId;
                        link.Email = user.Email;
                        link.LastSource = ZendeskSyncSource.Task;
                        link.NextAttemptOnUtc = nextAttemptOnUtc;

                        updatedLinks.Add(link);
                    }

                    // All links of the chunk are saved in one update call.
                    await _customerLinkService.UpdateAsync(updatedLinks);

                    runResult.Processed += chunk.Length;
                    runResult.JobsSubmitted++;

                    // The success entry uses the first link's store settings and store id for the
                    // whole chunk.
                    await _logService.LogAsync(group.GetSettings(chunk[0].Link.StoreId), chunk[0].Link.StoreId, ZendeskLogType.CustomerSync, ZendeskLogLevel.Success,
                        $"Задание Zendesk создано: {jobId}, покупателей: {chunk.Length}", response.FormatDetails());

                    continue;
                }

                // On a connection problem each link in the chunk is postponed without being
                // charged an attempt, and the run stops with the response error; these links are
                // not added to Processed.
                if (response.IsConnectionProblem)
                {
                    foreach (var (link, _) in chunk)
                        await FailCustomerAsync(link, group.GetSettings(link.StoreId), response.Error, response.ErrorCode, isConnectionProblem: true, retryAtUtc: response.RetryAtUtc);

                    return response.Error;
                }

                // A validation rejection of the job falls back to sending each customer of the
                // chunk singly, with the same outcome counting and early stop as the single loop
                // above.
                if (response.IsValidationError)
                {
                    await _logService.LogAsync(group.GetSettings(chunk[0].Link.StoreId), chunk[0].Link.StoreId, ZendeskLogType.CustomerSync, ZendeskLogLevel.Error,
                        $"Создание задания Zendesk отклонено ({response.Error}); покупатели {chunk.Length} повторно разобраны по отдельности", response.FormatDetails());

                    foreach (var (link, _) in chunk)
                    {
                        runResult.Processed++;

                        var settings = group.GetSettings(link.StoreId);
                        SendOutcome outcome;
                        try
                        {
                            outcome = await SyncCustomerSingleAsync(link, customers.GetValueOrDefault(link.CustomerId), settings, connection,
                                stores.GetValueOrDefault(link.StoreId) ?? defaultStore);
                        }
                        catch (Exception exception)
                        {
                            outcome = await FailCustomerAsync(link, settings, exception.Message, details: exception.ToString());
                        }
                        CountOutcome(runResult, outcome);

                        if (outcome.Succeeded)
                            runResult.UsersSynced++;

                        if (outcome.StopRun)
                            return outcome.Error;
                    }

                    continue;
                }

                // Any other failure charges each link an attempt through FailCustomerAsync, using
                // a default message when the response has no error text.
                foreach (var (link, _) in chunk)
                {
                    runResult.Processed++;
                    runResult.Failed++;
                    await FailCustomerAsync(link, group.GetSettings(link.StoreId), response.Error ?? ZendeskDefaults.Messages.NoImportJobError, response.ErrorCode, response.FormatDetails());
                }
            }

            // Null tells the caller that nothing forced the run to stop.
            return null;
        }

        /// <summary>
        /// Ставит в очередь или сбрасывает на повтор покупателя с данными, которые не определены
        /// </summary>
        /// <param name="link">Сущность связи</param>
        /// <param name="source">Источник</param>
        /// <param name="resetAttempts">Повтор разрешен или сброшен</param>
        protected virtual async Task RequeueLinkAsync(ZendeskCustomerLink link, ZendeskSyncSource source, bool resetAttempts)
        {
            //Покупатель в задании Zendesk - синхронизация продолжится после его завершения
            if (!string.IsNullOrEmpty(link.JobId))
            {
                // While a job holds the link, only LastSource is refreshed; status, attempts and
                // retry time stay as the job submission set them.
                if (link.LastSource != source)
                {
                    link.LastSource = source;
                    await _customerLinkService.UpdateAsync(link);
                }

                return;
            }

            // A link that is already Pending is left as it is unless the caller asks for a reset,
            // so repeated change events do not rewrite it.
            if (link.Status == ZendeskSyncStatus.Pending && !resetAttempts)
                return;

            // Attempts restart from zero on a reset or for any status other than Failed; a Failed
            // link keeps its count, so event-driven requeues still count toward the attempt limit.
            if (resetAttempts || link.Status != ZendeskSyncStatus.Failed)
                link.Attempts = 0;

            link.Status = ZendeskSyncStatus.Pending;
            link.LastSource = source;
            // Clearing the next attempt time drops any scheduled delay on the link.
            link.NextAttemptOnUtc = null;

            await _customerLinkService.UpdateAsync(link);
        }

        /// <summary>
        /// Обработка изменения данных покупателя- в очередь на для его отправки в Zendesk
        /// </summary>
        /// <param name="customer">Покупатель</param>
        /// <param name="source">Источник</param>
        public virtual async Task QueueCustomerAsync(Customer customer, ZendeskSyncSource source)
        {
            // Deleted and system accounts, and customers without an email, are never queued by
            // this path.
            if (customer == null || customer.Deleted || customer.IsSystemAccount || string.IsNullOrWhiteSpace(customer.Email))
                return;

            try
            {
                // Settings are loaded for the customer's own store, so that store's Enabled and
                // SyncCustomers values decide.
                var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(await GetCustomerStoreIdAsync(customer));

                if (!settings.Enabled || !settings.SyncCustomers)
                    return;

                // Customers that are not registered are ignored.
                if (!await _customerService.IsRegisteredAsync(customer))
                    return;

                var link = await _customerLinkService.GetByCustomerIdAsync(customer.Id);
                if (link == null)
                {
                    //Покупателя в Zendesk ещё нет - пропускаем его, если синхронизируются только покупатели с заказами, а заказов нет
                    if (settings.SyncOnlyCustomersWithOrders && (await GetOrderStatisticsAsync(customer.Id)).Count == 0)
                        return;

                    // A new link is created directly as Pending, with this source and the store's
                    // external id prefix.
                    await _customerLinkService.GetOrCreateAsync(customer, ZendeskSyncStatus.Pending, source, settings.ExternalIdPrefix);

                    return;
                }

                // An existing link is requeued without resetting its attempts.
                await RequeueLinkAsync(link, source, false);
            }
            catch (Exception exception)
            {
                // Errors are only logged, so the calling event handler is not interrupted.
                await LogMessageAsync($"ошибка постановки покупателя {customer.Id} на синхронизацию- {exception.Message}");
            }
        }

        /// <summary>
        /// Обработка нового заказа- помечаем покупателя к синхронизации
        /// </summary>
        /// <param name="order">Заказ</param>
        public virtual async Task QueueOrderCustomerAsync(Order order)
        {
            // Orders without a customer id are ignored.
            if (order == null || order.CustomerId == 0)
                return;

            try
            {
                var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
                if (customer == null)
                    return;

                var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(await GetCustomerStoreIdAsync(customer));

                // An order matters here only when order statistics are sent or only customers with
                // orders are synced; QueueCustomerAsync then applies its own checks.
                if (settings.SendOrderStatistics || settings.SyncOnlyCustomersWithOrders)
                    await QueueCustomerAsync(customer, ZendeskSyncSource.Event);
            }
            catch (Exception exception)
            {
                await LogMessageAsync($"ошибка постановки покупателя к синхронизации после заказа {order.Id}- {exception.Message}");
            }
        }

        /// <summary>
        /// Обработка удаления покупателя- покупатель исключается из синхронизации
        /// </summary>
        /// <param name="customer">Покупатель</param>
        public virtual async Task HandleCustomerDeletedAsync(Customer customer)
        {
            if (customer == null)
                return;

            try
            {
                //Не удаляем сущность из Zendesk, но пропускаем покупателя
                var link = await _customerLinkService.GetByCustomerIdAsync(customer.Id);
                // The link is marked Skipped with a deletion reason; a link that is already
                // Skipped is left untouched.
                if (link != null && link.Status != ZendeskSyncStatus.Skipped)
                    await SkipCustomerAsync(link, "Удален в nopCommerce");
            }
            catch (Exception exception)
            {
                await LogMessageAsync($"ошибка обработки удаления покупателя {customer.Id}- {exception.Message}");
            }
        }

        /// <summary>
        /// Постановка покупателей на синхронизацию с Zendesk
        /// </summary>
        /// <param name="customerIds">Покупатели</param>
        /// <param name="source">Источник</param>
        /// <returns>Итог постановки (сколько покупателей помечено к синхронизации и сколько пропущено)</returns>
        public virtual async Task<(int queued, int skipped)> QueueCustomersAsync(IList<int> customerIds, ZendeskSyncSource source)
        {
            // Null input becomes empty, and non-positive and duplicate ids are removed; for
            // example, [5, 5, 0, 7, 9] becomes [5, 7, 9].
            var ids = (customerIds ?? [])
                .Where(id => id > 0)
                .Distinct()
                .ToArray();

            if (!ids.Any())
                return (0, 0);

            var queued = 0;

            foreach (var customer in await _customerService.GetCustomersByIdsAsync(ids))
            {
                var settings = await _settingService.LoadSettingAsync<ZendeskSettings>(await GetCustomerStoreIdAsync(customer));

                // Customers whose store has the integration disabled, or who have a skip reason,
                // get no link and count as skipped.
                if (!settings.Enabled || !string.IsNullOrEmpty(await GetCustomerSkipReasonAsync(customer, settings)))
                    continue;

                // GetOrCreateAsync returns the existing link or creates a Pending one; either way,
                // the forced requeue below sets Pending and clears attempts, unless the link is
                // inside a job.
                var link = await _customerLinkService.GetOrCreateAsync(customer, ZendeskSyncStatus.Pending, source, settings.ExternalIdPrefix);

                //Связь сбрасывается на повтор со сбросом счетчика попыток
                await RequeueLinkAsync(link, source, true);
                queued++;
            }

            // Skipped covers every distinct id not queued, including ids with no customer: for [5,
            // 7, 9] where 7 has a skip reason and 9 does not exist, the result is (1, 2).
            return (queued, ids.Length - queued);
        }
    }
}
