// Shows what SendPushNotifications pushes: {title, message}.
self.addEventListener('push', e => {
    var data = e.data.json();
    e.waitUntil(self.registration.showNotification(data.title, { body: data.message }));
});
