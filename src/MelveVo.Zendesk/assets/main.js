// Shows the requester's nopCommerce customer and latest orders, read from the store's agent API.
var storeUrl = 'https://__STORE_DOMAIN__/';
var client = ZAFClient.init();

function call(path) {
  return client.request({
    url: storeUrl + path,
    headers: { 'X-API-Key': '{{setting.apiKey}}' },
    secure: true,
    type: 'GET'
  });
}

client.get(['ticket.requester.email', 'setting.agentOrdersToShow']).then(function (data) {
  var take = data['setting.agentOrdersToShow'] || 5;
  return call('zendesk/agent/customer?email=' + encodeURIComponent(data['ticket.requester.email']) + '&take=' + take);
}).then(function (result) {
  var customer = result.customer || result.Customer;
  var box = document.getElementById('customer');
  if (!customer) {
    box.textContent = 'No store customer for this requester.';
    return;
  }
  var orders = (result.orders || result.Orders || []).map(function (order) {
    return '<li>' + (order.customOrderNumber || order.id) + ' – ' + (order.orderStatus || '') + ' – ' + (order.orderTotal || '') + '</li>';
  }).join('');
  box.innerHTML = '<b>' + (customer.fullName || customer.email) + '</b><ul>' + orders + '</ul>';
  client.invoke('resize', { height: document.body.scrollHeight + 'px' });
}).catch(function () {
  document.getElementById('customer').textContent = 'The store could not be reached.';
});
